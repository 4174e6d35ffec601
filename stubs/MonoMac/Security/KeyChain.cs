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

        static void CopyAttributes(SecRecord from, Item to)
        {
            to.Label = from.Label ?? to.Label;
            to.Account = from.Account ?? to.Account;
            to.Service = from.Service ?? to.Service;
            to.Comment = from.Comment ?? to.Comment;
            if (from.ValueData != null) to.Value = from.ValueData.ToArray();
        }

        /// <summary>
        /// A generic password is one per account and service: a second one is DuplicateItem.
        /// </summary>
        public static SecStatusCode Add(SecRecord record)
        {
            lock (Gate)
            {
                var items = Load();
                if (items.Any(i => i.Kind == record.Kind && i.Account == record.Account && i.Service == record.Service)) return SecStatusCode.DuplicateItem;
                var item = new Item { Kind = record.Kind };
                CopyAttributes(record, item);
                items.Add(item);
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

        public static NSData QueryAsData(SecRecord query, out SecStatusCode result)
        {
            var record = QueryAsRecord(query, out result);
            return record == null ? null : record.ValueData;
        }

        /// <summary>
        /// Sets the attributes (and value) that the second record has on every item the query matches.
        /// </summary>
        public static SecStatusCode Update(SecRecord query, SecRecord attributesToUpdate)
        {
            lock (Gate)
            {
                var items = Load();
                var matched = items.Where(i => Matches(i, query)).ToList();
                if (matched.Count == 0) return SecStatusCode.ItemNotFound;
                matched.ForEach(i => CopyAttributes(attributesToUpdate, i));
                Save(items);
                return SecStatusCode.Success;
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
