/*
 * Round-trips a web registration through RegistrationStore.Write and Registration.Load in a fresh
 * temp folder. It checks that a new name is kept whole inside the file while its slash is dropped
 * from the file name, and that an empty new name keeps the loaded one.
 */
using System.IO;
using PasswordBankAsm;
using PasswordBankClr;
using Xunit;

namespace Security.Tests
{
    public class RegistrationStoreTests
    {
        [Fact]
        public void FinishedRegistrationIsWrittenUnderItsNewNameWithItsFields()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string sample = Path.Combine(folder, "in.txt");
            Directory.CreateDirectory(folder);
            File.WriteAllText(sample, "type=web\nname=Mail\nurl=https://mail.example.com/\nfield=Text|ExactFill|me\nfield=Otp|ExactFill|\n");
            var loaded = (WebRegistration)Registration.Load(sample);

            string path = RegistrationStore.Write(loaded, "My/mail", folder);
            var written = (WebRegistration)Registration.Load(path);
            string keptName = RegistrationStore.Write(Registration.Load(sample), "", folder);
            // The folder is removed before the asserts, so a failing assertion leaves nothing
            // behind in the temp folder.
            Directory.Delete(folder, true);

            Assert.Equal(Path.Combine(folder, "Mymail.reg"), path);
            Assert.Equal("My/mail", written.mName);
            Assert.Equal("https://mail.example.com/", written.mFrameUrl);
            Assert.Equal(loaded.mGuid, written.mGuid);
            Assert.Equal(new[] { FieldKind.Text, FieldKind.Otp }, written.mFields.ConvertAll(f => f.mKind).ToArray());
            Assert.Equal("me", written.mFields[0].mFieldText);
            Assert.Equal(Path.Combine(folder, "Mail.reg"), keptName);
        }
    }
}
