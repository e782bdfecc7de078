/*
 * The wallet's file: one XML file per user, holding each wallet item's name, icon (PNG bytes) and
 * entries (EStuff name, value and guid). EWallet.Apply writes it and the page reads it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace EWalletAsm
{
    public static class WalletFile
    {
        public class Item
        {
            public string Name;
            public byte[] Icon;
            public List<EStuff> Entries = new List<EStuff>();
        }

        /// <summary>Writes a new file beside the wallet and then puts it in its place, so a failed save leaves the wallet whole.</summary>
        public static void Write(string path, IEnumerable<Item> items)
        {
            string temp = path + ".tmp";
            try { Element(items).Save(temp); }
            catch (Exception) { File.Delete(temp); throw; }
            File.Move(temp, path, true);
        }

        private static XElement Element(IEnumerable<Item> items)
        {
            return new XElement("wallet", items.Select(i => new XElement("item",
                new XAttribute("name", i.Name ?? ""),
                new XAttribute("icon", i.Icon == null ? "" : Convert.ToBase64String(i.Icon)),
                i.Entries.Select(e => new XElement("entry",
                    new XAttribute("name", e.Name ?? ""), new XAttribute("value", e.Value ?? ""),
                    new XAttribute("guid", e.ItemGuid))))));
        }

        public static List<Item> Read(string path)
        {
            return XElement.Load(path).Elements("item").Select(i => new Item
            {
                Name = (string)i.Attribute("name"),
                Icon = ((string)i.Attribute("icon")).Length == 0 ? null : Convert.FromBase64String((string)i.Attribute("icon")),
                Entries = i.Elements("entry").Select(e => new EStuff((string)e.Attribute("name"),
                    (string)e.Attribute("value"), Guid.Parse((string)e.Attribute("guid")))).ToList()
            }).ToList();
        }
    }
}
