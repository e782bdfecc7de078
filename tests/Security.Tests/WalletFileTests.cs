/*
 * Tests WalletFile's save and load: items with and without icons and entries must come back
 * unchanged. A save that throws on bad input must leave the earlier file readable and no .tmp file
 * beside it.
 */
using System;
using System.IO;
using EWalletAsm;
using Xunit;

namespace Security.Tests
{
    public class WalletFileTests
    {
        [Fact]
        public void WalletItemsWrittenAreReadBackWithTheirEntries()
        {
            string path = Path.GetTempFileName();
            Guid guid = Guid.NewGuid();
            var card = new WalletFile.Item { Name = "Card", Icon = new byte[] { 1, 2, 3 } };
            // Angle brackets, an ampersand and quotes in the value must survive the round trip
            // unaltered.
            card.Entries.Add(new EStuff("Number", "1234 <5678> & \"x\"", guid));
            card.Entries.Add(new EStuff("Holder", "", Guid.Empty));
            WalletFile.Write(path, new[] { card, new WalletFile.Item { Name = "Empty" } });

            var items = WalletFile.Read(path);
            File.Delete(path);

            Assert.Equal(new[] { "Card", "Empty" }, new[] { items[0].Name, items[1].Name });
            Assert.Equal(new byte[] { 1, 2, 3 }, items[0].Icon);
            // An item saved without an icon reads back with a null Icon, not an empty array.
            Assert.Null(items[1].Icon);
            Assert.Empty(items[1].Entries);
            Assert.Equal("Number", items[0].Entries[0].Name);
            Assert.Equal("1234 <5678> & \"x\"", items[0].Entries[0].Value);
            Assert.Equal(guid, items[0].Entries[0].ItemGuid);
            Assert.Equal("", items[0].Entries[1].Value);
        }

        [Fact]
        public void AFailedSaveLeavesTheEarlierWalletReadable()
        {
            string path = Path.GetTempFileName();
            var card = new WalletFile.Item { Name = "Card" };
            card.Entries.Add(new EStuff("Number", "1234", Guid.Empty));
            WalletFile.Write(path, new[] { card });

            var pasted = new WalletFile.Item { Name = "Pasted" };
            // The control character makes Write throw an ArgumentException or a subclass of it,
            // after the first save has already succeeded.
            pasted.Entries.Add(new EStuff("Note", "a\u0001b", Guid.Empty));
            Assert.ThrowsAny<ArgumentException>(() => WalletFile.Write(path, new[] { card, pasted }));

            var items = WalletFile.Read(path);
            File.Delete(path);
            Assert.Equal("Card", Assert.Single(items).Name);
            Assert.Equal("1234", items[0].Entries[0].Value);
            // A failed Write must not leave its path plus ".tmp" file behind.
            Assert.False(File.Exists(path + ".tmp"));
        }
    }
}
