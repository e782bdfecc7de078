/*
 * Checks, by reading each plug-in's metadata instead of loading it, that both plug-in assemblies
 * sit in the Control Center's output folder. It also checks that each assembly they reference
 * either counts as a framework one by its name or sits there as a dll too.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Xunit;

namespace Security.Tests
{
    public class PluginFolderTests
    {
        /// <summary>The Control Center's build folder, where PageCache loads the plug-ins from.</summary>
        private static string ControlCenterFolder
        {
            get
            {
                // From …/tests/Security.Tests/bin/Debug/<tfm>/ the five .. steps reach the folder
                // above tests, so the plug-ins are found only if the Control Center was built with
                // the same configuration and framework.
                string bin = AppContext.BaseDirectory;
                string config = new DirectoryInfo(bin).Parent.Name, framework = new DirectoryInfo(bin).Name;
                return Path.GetFullPath(Path.Combine(bin, "../../../../../002_ControlCenter/src/bin", config, framework));
            }
        }

        [Fact]
        public void EveryLibraryThePluginsNeedLiesBesideTheControlCenter()
        {
            string folder = ControlCenterFolder;
            foreach (string plugin in new[] { "EWalletAsm", "AlaunchAsm" })
            {
                string path = Path.Combine(folder, plugin + ".dll");
                Assert.True(File.Exists(path), path);
                using (PEReader pe = new PEReader(File.OpenRead(path)))
                {
                    MetadataReader md = pe.GetMetadataReader();
                    foreach (string name in md.AssemblyReferences.Select(r => md.GetString(md.GetAssemblyReference(r).Name)))
                    {
                        // Only these name checks count as framework, so any other reference needs
                        // its dll beside the plug-ins.
                        bool framework = name.StartsWith("System", StringComparison.Ordinal) || name.StartsWith("Microsoft.", StringComparison.Ordinal)
                            || name.StartsWith("Presentation", StringComparison.Ordinal) || name == "WindowsBase" || name == "netstandard";
                        Assert.True(framework || File.Exists(Path.Combine(folder, name + ".dll")), plugin + " needs " + name);
                    }
                }
            }
        }
    }
}
