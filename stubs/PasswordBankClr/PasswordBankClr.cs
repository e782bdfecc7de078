// Stand-in for the password bank engine's wrapper (PasswordBankClr). A registration is kept in a
// plain text file, one "key=value" line each (see README.md, "Registration files"):
//   type=web|dialog, name=..., url=... (web), then one "field=<kind>|<fill>|<text>" line per field,
//   where kind is one of Text, Password, EWallet, Variable, Otp, OtpName, Spg.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PasswordBankClr
{
    public enum FillType { ExactFill, FillFromStringUtf16le }

    public enum FieldKind { Text, Password, EWallet, Variable, Otp, OtpName, Spg }

    public class RegField
    {
        public FieldKind mKind;
        public FillType mFillType;
        public string mFieldText;
    }

    public class Registration
    {
        public string mName;
        public List<RegField> mFields = new List<RegField>();

        /// <summary>Reads a registration file; null when the file holds no registration.</summary>
        public static Registration Load(string path)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            List<RegField> fields = new List<RegField>();
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1);
                if (key == "field")
                {
                    string[] parts = value.Split(new[] { '|' }, 3);
                    fields.Add(new RegField
                    {
                        mKind = (FieldKind)Enum.Parse(typeof(FieldKind), parts[0], true),
                        mFillType = (FillType)Enum.Parse(typeof(FillType), parts[1], true),
                        mFieldText = parts.Length > 2 ? parts[2] : ""
                    });
                }
                else values[key] = value;
            }
            string type;
            if (!values.TryGetValue("type", out type)) return null;
            Registration reg;
            if (type == "web")
            {
                string url;
                values.TryGetValue("url", out url);
                string guid;
                reg = new WebRegistration { mFrameUrl = url ?? "" };
                if (values.TryGetValue("guid", out guid)) ((WebRegistration)reg).mGuid = guid;
            }
            else if (type == "dialog") reg = new DlgRegistration();
            else return null;
            string name;
            reg.mName = values.TryGetValue("name", out name) ? name : "";
            reg.mFields = fields;
            return reg;
        }

        /// <summary>The folder where the password bank keeps the user's registrations (*.reg).</summary>
        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PasswordBank"); }
        }

        /// <summary>Every registration kept in Folder.</summary>
        public static List<Registration> LoadAll()
        {
            List<Registration> list = new List<Registration>();
            if (!Directory.Exists(Folder)) return list;
            foreach (string file in Directory.GetFiles(Folder, "*.reg"))
            {
                Registration reg = Load(file);
                if (reg != null) list.Add(reg);
            }
            return list;
        }

        /// <summary>Writes the registration in the format Load reads.</summary>
        public void Save(string path)
        {
            StringBuilder sb = new StringBuilder();
            WebRegistration web = this as WebRegistration;
            sb.Append("type=").Append(web != null ? "web" : "dialog").Append('\n');
            sb.Append("name=").Append(mName).Append('\n');
            if (web != null) sb.Append("url=").Append(web.mFrameUrl).Append('\n').Append("guid=").Append(web.mGuid).Append('\n');
            foreach (RegField f in mFields)
                sb.Append("field=").Append(f.mKind).Append('|').Append(f.mFillType).Append('|').Append(f.mFieldText).Append('\n');
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        }
    }

    public class WebRegistration : Registration
    {
        public string mFrameUrl;
        public string mGuid = Guid.NewGuid().ToString("B");
    }

    public class DlgRegistration : Registration { }
}
