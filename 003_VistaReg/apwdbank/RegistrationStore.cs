/*
 * Where the registration wizard puts a finished registration: a *.reg file named after the
 * registration in the password bank's folder.
 */
using System;
using System.IO;
using PasswordBankClr;

namespace PasswordBankAsm
{
    public static class RegistrationStore
    {
        /// <summary>Names the registration (an empty name keeps its own), writes it to the folder and returns the file.</summary>
        public static string Write(Registration registration, string name, string folder)
        {
            if (!string.IsNullOrEmpty(name))
                registration.mName = name;
            string fileName = string.Concat((registration.mName ?? "").Split(Path.GetInvalidFileNameChars()));
            string path = Path.Combine(folder, (fileName.Length == 0 ? Guid.NewGuid().ToString("N") : fileName) + ".reg");
            Directory.CreateDirectory(folder);
            registration.Save(path);
            return path;
        }
    }
}
