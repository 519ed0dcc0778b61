/*
 * Keeps a thread-safe registry of shaders keyed by string id and loads or unloads them as a group.
 * Has and Get share a read lock and can run at the same time, while Set, LoadAll and UnloadAll
 * take the lock exclusively. Besides the id map, a set remembers each shader passed to Set, so
 * UnloadAll still reaches a shader whose id was later reassigned.
 */
namespace RobotControl.Visualization.Material
{
    using System.Collections.Generic;
    using System.Threading;

    public class ShaderManager
    {
        private readonly Dictionary<string, Shader> m_dict = new Dictionary<string, Shader>();
        private readonly ReaderWriterLockSlim m_dictLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Holds each shader given to Set since the last UnloadAll; the HashSet keeps a shader once
        /// even if it is set under several ids.
        /// </summary>
        private readonly HashSet<Shader> m_allShaders = new HashSet<Shader>();

        public bool Has(string id)
        {
            this.m_dictLock.EnterReadLock();
            try
            {
                return this.m_dict.ContainsKey(id);
            }
            finally
            {
                this.m_dictLock.ExitReadLock();
            }
        }

        public Shader Get(string id)
        {
            this.m_dictLock.EnterReadLock();
            try
            {
                if (this.m_dict.ContainsKey(id))
                {
                    return this.m_dict[id];
                }
                // An unknown id yields null rather than an exception.
                return null;
            }
            finally
            {
                this.m_dictLock.ExitReadLock();
            }
        }

        public void Set(string id, Shader shader)
        {
            this.m_dictLock.EnterWriteLock();
            try
            {
                this.m_allShaders.Add(shader);
                // An existing id is overwritten, and the previous shader leaves the map but stays
                // in m_allShaders.
                this.m_dict[id] = shader;
            }
            finally
            {
                this.m_dictLock.ExitWriteLock();
            }
        }

        public void LoadAll()
        {
            // The write lock keeps Set from changing the dictionary while it is being enumerated.
            this.m_dictLock.EnterWriteLock();
            try
            {
                foreach (KeyValuePair<string, Shader> keyValuePair in this.m_dict)
                {
                    keyValuePair.Value.Load();
                }
            }
            finally
            {
                this.m_dictLock.ExitWriteLock();
            }
        }

        public void UnloadAll()
        {
            this.m_dictLock.EnterWriteLock();
            try
            {
                foreach (KeyValuePair<string, Shader> keyValuePair in this.m_dict)
                {
                    keyValuePair.Value.Unload();
                }
                foreach (Shader shader in this.m_allShaders)
                {
                    shader.Unload();
                }
                // The id map is kept so LoadAll can load the same shaders again.
                this.m_allShaders.Clear();
            }
            finally
            {
                this.m_dictLock.ExitWriteLock();
            }
        }
    }
}
