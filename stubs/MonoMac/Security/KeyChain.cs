// Stand-in for Cocoa's Security framework (keychain): generic-password items kept in $HOME/.solrabex/keychain.json, so a restart finds them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using MonoMac.Foundation;

namespace MonoMac.Security
{
    public enum SecKind { GenericPassword }

    public enum SecStatusCode { Success = 0, DuplicateItem = -25299, ItemNotFound = -25300 }

    public class SecRecord : IDisposable
    {
        public SecRecord(SecKind kind) { Kind = kind; }
        public SecKind Kind { get; set; }
        public string Label { get; set; }
        public string Account { get; set; }
        public string Service { get; set; }
        public string Comment { get; set; }
        public NSData ValueData { get; set; }
        /// <summary>
        /// Does nothing here, whereas the Xamarin SecRecord releases the native dictionary it
        /// wraps.
        /// </summary>
        public void Dispose() { }
    }

    public static class SecKeyChain
    {
        // What the file holds for one item; the value as bytes (base64 in the JSON).
        class Item
        {
            public SecKind Kind { get; set; }
            public string Label { get; set; }
            public string Account { get; set; }
            public string Service { get; set; }
            public string Comment { get; set; }
            public byte[] Value { get; set; }
        }

        static readonly object Gate = new object();

        // Read at each call, so a changed HOME finds its own keychain.
        static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), ".solrabex", "keychain.json");

        static List<Item> Load() => File.Exists(FilePath) ? JsonSerializer.Deserialize<List<Item>>(File.ReadAllText(FilePath)) : new List<Item>();

        static void Save(List<Item> items)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(items));
        }

        // An attribute the query leaves null matches any value.
        static bool Matches(Item item, SecRecord query) =>
            item.Kind == query.Kind && (query.Label == null || query.Label == item.Label) && (query.Account == null || query.Account == item.Account)
            && (query.Service == null || query.Service == item.Service) && (query.Comment == null || query.Comment == item.Comment);

        static SecRecord ToRecord(Item item) => new SecRecord(item.Kind)
        {
            Label = item.Label, Account = item.Account, Service = item.Service, Comment = item.Comment,
            ValueData = item.Value == null ? null : NSData.FromArray(item.Value)
        };

        /// <summary>
        /// A generic password is one per account and service: a second one is DuplicateItem.
        /// </summary>
        public static SecStatusCode Add(SecRecord record)
        {
            lock (Gate)
            {
                var items = Load();
                if (items.Any(i => i.Kind == record.Kind && i.Account == record.Account && i.Service == record.Service)) return SecStatusCode.DuplicateItem;
                items.Add(new Item
                {
                    Kind = record.Kind, Label = record.Label, Account = record.Account, Service = record.Service, Comment = record.Comment,
                    Value = record.ValueData == null ? null : record.ValueData.ToArray()
                });
                Save(items);
                return SecStatusCode.Success;
            }
        }

        public static SecRecord QueryAsRecord(SecRecord query, out SecStatusCode result)
        {
            lock (Gate)
            {
                var item = Load().FirstOrDefault(i => Matches(i, query));
                result = item == null ? SecStatusCode.ItemNotFound : SecStatusCode.Success;
                return item == null ? null : ToRecord(item);
            }
        }

        /// <summary>
        /// Removes every item the query matches.
        /// </summary>
        public static SecStatusCode Remove(SecRecord query)
        {
            lock (Gate)
            {
                var items = Load();
                if (items.RemoveAll(i => Matches(i, query)) == 0) return SecStatusCode.ItemNotFound;
                Save(items);
                return SecStatusCode.Success;
            }
        }
    }
}
