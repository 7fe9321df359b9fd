using System;
using System.Collections.Generic;

namespace DentalShareUtils
{
    /// <summary>
    /// The mirror servers holding an upload.
    /// </summary>
    public class MirrorList
    {
        public MirrorList(String[] mirrors)
        {
            Mirrors = mirrors;
        }

        public String[] Mirrors { get; private set; }
    }

    /// <summary>
    /// Hands out one shared <see cref="MirrorList"/> per distinct set of mirrors, so the many jobs
    /// and cancels on the same servers share one list.
    /// </summary>
    public static class MirrorListPool
    {
        private static readonly Dictionary<String, MirrorList> _pool = new Dictionary<String, MirrorList>();

        public static MirrorList GetMirrorList(String[] mirrors)
        {
            if (mirrors == null)
                return null;
            String key = String.Join("\n", mirrors);
            lock (_pool)
            {
                MirrorList list;
                if (!_pool.TryGetValue(key, out list))
                {
                    list = new MirrorList((String[])mirrors.Clone());
                    _pool.Add(key, list);
                }
                return list;
            }
        }
    }
}
