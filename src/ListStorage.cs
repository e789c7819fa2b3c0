/*
 * A thread-safe list of items, one per order, kept as JSON in a file of the host's data storage
 * directory and read back when the storage is created.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Resto.Front.Api.YandexPayPlugin
{
    public interface IStorageItem
    {
        Guid orderId { get; }
    }

    public class ListStorage<T> where T : IStorageItem
    {
        private readonly object sync = new object();
        private readonly string path;
        private readonly List<T> items;

        public ListStorage(string fileName)
        {
            path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), fileName);
            items = File.Exists(path) ? JsonConvert.DeserializeObject<List<T>>(File.ReadAllText(path)) ?? new List<T>() : new List<T>();
        }

        /// <summary>
        /// Returns the item of the order, or null when there is none.
        /// </summary>
        public T GetData(Guid orderId)
        {
            lock (sync)
            {
                return items.FirstOrDefault(x => x.orderId == orderId);
            }
        }

        public void AddData(T item, bool save)
        {
            lock (sync)
            {
                items.Add(item);
                if (save)
                {
                    Save();
                }
            }
        }

        /// <summary>
        /// Writes the items to the file, also after an item got from GetData was changed.
        /// </summary>
        public void Save()
        {
            lock (sync)
            {
                File.WriteAllText(path, JsonConvert.SerializeObject(items));
            }
        }
    }
}
