// Stand-in of the Windows platform (Windows.Storage) for running on Linux.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Foundation.Collections;

namespace Windows.Storage
{
    public sealed class ApplicationData
    {
        static readonly Lazy<ApplicationData> current = new Lazy<ApplicationData>(() => new ApplicationData());

        // Read at first use, so that a test can point XDG_DATA_HOME elsewhere before.
        ApplicationData()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create), "UniversalAthenaClient");
            LocalFolder = new StorageFolder(Directory.CreateDirectory(Path.Combine(root, "LocalState")).FullName);
            // Outside LocalFolder: the app deletes the files it finds there.
            LocalSettings = new ApplicationDataContainer(Path.Combine(root, "Settings", "values.json"));
        }

        public static ApplicationData Current => current.Value;
        public ApplicationDataContainer LocalSettings { get; }
        public StorageFolder LocalFolder { get; }
    }

    public sealed class StorageFolder
    {
        internal StorageFolder(string path) { Path = path; }
        public string Path { get; }
    }

    public sealed class ApplicationDataContainer
    {
        internal ApplicationDataContainer(string file) { Values = new SettingsValues(file); }
        public IPropertySet Values { get; }
    }

    // The settings as a dictionary kept in a JSON file: each value with its type (string, int or bool).
    sealed class SettingsValues : IPropertySet
    {
        readonly string file;
        readonly object gate = new object();
        Dictionary<string, object> values;

        internal SettingsValues(string file) { this.file = file; }

        Dictionary<string, object> Loaded()
        {
            if (values != null) return values;
            values = new Dictionary<string, object>();
            if (!File.Exists(file)) return values;
            try
            {
                var stored = JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(file));
                foreach (var (key, v) in stored)
                    values[key] = v[0] switch
                    {
                        "int" => int.Parse(v[1], CultureInfo.InvariantCulture),
                        "bool" => bool.Parse(v[1]),
                        _ => v[1],
                    };
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Settings in " + file + " unreadable, starting empty: " + e.Message);
            }
            return values;
        }

        void Save()
        {
            var stored = values.ToDictionary(p => p.Key, p => p.Value switch
            {
                int i => new[] { "int", i.ToString(CultureInfo.InvariantCulture) },
                bool b => new[] { "bool", b.ToString() },
                _ => new[] { "string", (string)p.Value },
            });
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(stored));
            File.Move(file + ".tmp", file, true);
        }

        static object Checked(object value) =>
            value is string || value is int || value is bool ? value
            : throw new ArgumentException("Settings keep string, int and bool values, not " + value.GetType().Name);

        public object this[string key]
        {
            // A missing key reads as null; setting null removes the key (a bool? arrives boxed as bool or null).
            get { lock (gate) return Loaded().TryGetValue(key, out var v) ? v : null; }
            set
            {
                lock (gate)
                {
                    if (value == null) Loaded().Remove(key);
                    else Loaded()[key] = Checked(value);
                    Save();
                }
            }
        }

        public void Add(string key, object value)
        {
            lock (gate) { Loaded().Add(key, Checked(value)); Save(); }
        }

        public bool Remove(string key)
        {
            lock (gate) { bool removed = Loaded().Remove(key); if (removed) Save(); return removed; }
        }

        public void Clear()
        {
            lock (gate) { Loaded().Clear(); Save(); }
        }

        public bool ContainsKey(string key) { lock (gate) return Loaded().ContainsKey(key); }
        public bool TryGetValue(string key, out object value) { lock (gate) return Loaded().TryGetValue(key, out value); }
        public int Count { get { lock (gate) return Loaded().Count; } }
        public bool IsReadOnly => false;
        public ICollection<string> Keys { get { lock (gate) return Loaded().Keys.ToList(); } }
        public ICollection<object> Values { get { lock (gate) return Loaded().Values.ToList(); } }
        List<KeyValuePair<string, object>> Snapshot() { lock (gate) return Loaded().ToList(); }

        public void Add(KeyValuePair<string, object> item) => Add(item.Key, item.Value);
        public bool Contains(KeyValuePair<string, object> item) => Snapshot().Contains(item);
        public bool Remove(KeyValuePair<string, object> item) => Contains(item) && Remove(item.Key);
        public void CopyTo(KeyValuePair<string, object>[] array, int index) => Snapshot().CopyTo(array, index);
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => Snapshot().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    public sealed class Buffer : IBuffer
    {
        public Buffer(uint capacity) { Bytes = new byte[capacity]; }
        internal Buffer(byte[] bytes) { Bytes = bytes; Length = (uint)bytes.Length; }
        internal byte[] Bytes { get; }
        public uint Capacity => (uint)Bytes.Length;
        public uint Length { get; set; }
    }

    public sealed class DataReader
    {
        readonly byte[] bytes;
        int position;

        internal DataReader(byte[] bytes) { this.bytes = bytes; }

        public static DataReader FromBuffer(IBuffer buffer) =>
            new DataReader(((Buffer)buffer).Bytes.Take((int)buffer.Length).ToArray());

        public uint UnconsumedBufferLength => (uint)(bytes.Length - position);

        public void ReadBytes(byte[] value)
        {
            if (value.Length > UnconsumedBufferLength) throw new InvalidOperationException("Not enough data in the buffer.");
            Array.Copy(bytes, position, value, 0, value.Length);
            position += value.Length;
        }
    }

    public sealed class DataWriter
    {
        readonly List<byte> unstored = new List<byte>();

        public void WriteBytes(byte[] value) => unstored.AddRange(value);

        // No stream is attached: storing empties the writer and tells how many bytes it held.
        public Task<uint> StoreAsync()
        {
            uint count = (uint)unstored.Count;
            unstored.Clear();
            return Task.FromResult(count);
        }
    }
}
