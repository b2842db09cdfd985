using Newtonsoft.Json;
using System;
using System.Collections.ObjectModel;
using System.IO;

namespace Zenletix.SpikemarkCore
{
    /// <summary>
    /// The show that is running: its stagehands (the motors, with their limits and spikes).
    /// </summary>
    public class Show
    {
        private static Show _Instance;
        private readonly StagehandCollection _Stagehands = new StagehandCollection();

        public static Show Instance
        {
            get { return _Instance ?? (_Instance = new Show()); }
            set { _Instance = value; }
        }

        public StagehandCollection Stagehands
        {
            get { return _Stagehands; }
        }

        /// <summary>
        /// Reads a show file (JSON: { "Stagehands": [ motors ] }) and makes it the running show.
        /// </summary>
        public static Show Load(String path)
        {
            Instance = JsonConvert.DeserializeObject<Show>(File.ReadAllText(path));
            return Instance;
        }
    }

    public class StagehandCollection : KeyedCollection<Guid, Motor>
    {
        protected override Guid GetKeyForItem(Motor item)
        {
            return item.ID;
        }

        public Motor GetById(Guid id)
        {
            Motor m;
            return TryGetValue(id, out m) ? m : null;
        }
    }
}
