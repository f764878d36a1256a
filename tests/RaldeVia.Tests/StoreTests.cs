/*
 * Checks the recent-connections store and the saved-password file through their public calls.
 * State is read back through a fresh store instance, so only what was written to disk counts. The
 * eviction test empties the store, overfills it and then checks aliases and search. The password
 * test checks that a stored key round-trips, is not written as plain hex, and is dropped only for
 * one specific rejection message.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RaldeVia.Protocol;
using Xunit;

namespace RaldeVia.Tests
{
    public class StoreTests
    {
        // A second instance reads the file again, as the next start of the program does.
        private static RecentStore Reloaded() { return (RecentStore)Activator.CreateInstance(typeof(RecentStore), true); }

        [Fact]
        public void RecentEvictionKeepsFavouritesAndAliasRules()
        {
            var store = RecentStore.Instance;
            // The store is a singleton that keeps its data on disk, so entries from earlier runs
            // are removed first; ToList takes a copy because Remove changes All during the loop.
            foreach (var e in store.All.ToList()) store.Remove(e.Id);
            store.Touch("100000000", "Офис");
            store.SetFavorite("100000000", true);
            SavedPasswords.Save("100000001", new byte[32]);
            store.Touch("100000001", "Склад");
            // This adds ids 100000002 to 100000050, 49 entries, for 51 in total, one over the 50
            // asserted below, so exactly one of the two oldest must go.
            for (int i = 2; i < 51; i++) store.Touch((100000000 + i).ToString(), "ПК " + i);

            var ids = Reloaded().All.Select(e => e.Id).ToList();
            Assert.Equal(50, ids.Count);
            Assert.Contains("100000000", ids);                 // закреплённый старейший остался
            Assert.DoesNotContain("100000001", ids);           // вытеснен самый старый обычный
            Assert.False(SavedPasswords.Has("100000001"));     // и его сохранённый пароль тоже

            store.SetAlias("100000000", "  Бухгалтерия\tглавная ");
            store.SetAlias("100000002", "ПК 2");               // совпадает с именем: не хранится
            // An 80-character alias is expected to be cut to 64 characters.
            store.SetAlias("100000003", new string('x', 80));
            var again = Reloaded().All;
            Assert.Equal("Бухгалтерия главная", again.First(e => e.Id == "100000000").Alias);
            Assert.True(again.First(e => e.Id == "100000000").Favorite);
            Assert.Equal("", again.First(e => e.Id == "100000002").Alias);
            Assert.Equal(64, again.First(e => e.Id == "100000003").Alias.Length);
            // The query "xxx" matches only through the long alias, so search looks at aliases as
            // well as ids.
            Assert.Equal("100000003", store.Search("xxx").Single().Id);
            // Spaces in the query are expected to be ignored; "10000000" then matches 100000000
            // and 100000002 to 100000009, which is nine ids because 100000001 was evicted.
            Assert.Equal(9, store.Search("100 000 00").Count);
        }

        [Fact]
        public void SavedPasswordsPersistEncrypted()
        {
            var key = Crypto.PasswordKey("secret-1");
            SavedPasswords.Save("200000000", key);
            Assert.Equal(key, SavedPasswords.Get("200000000"));
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RaldeVia", "passwords.dat");
            // The key's bytes written as hex must not appear anywhere in the file's text.
            Assert.DoesNotContain(BitConverter.ToString(key).Replace("-", ""), File.ReadAllText(file));
            // Only the exact wrong-password reply forgets the saved password.
            Assert.Equal("Занято", ConnectDialog.SavedRejected("200000000", new UnauthorizedAccessException("Занято")));
            Assert.True(SavedPasswords.Has("200000000"));
            // Passing the exact SavedPasswords.WrongPassword message removes the entry, unlike the
            // other message tried just before.
            ConnectDialog.SavedRejected("200000000", new UnauthorizedAccessException(SavedPasswords.WrongPassword));
            Assert.False(SavedPasswords.Has("200000000"));
        }
    }
}
