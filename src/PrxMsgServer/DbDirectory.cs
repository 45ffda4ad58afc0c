/*
 * Maps database names to dataset factories and field lists, and builds a dataset for a database
 * and table when asked. RegisterDataset stores a factory and its fields under one name.
 * CreateDataset later turns that name into a dataset. The "schema" name is handled by this class
 * itself: the constructor registers its fields, and CreateDataset gives the new SchemaDataset this
 * directory so it can read m_Schemas.
 */
using System.Collections.Generic;
using Proxy.Mono.Utility.PrxCom;
using Proxy.Mono.Utility;

namespace Proxy.Mono.Transport.MsgServer
{
    public class DbDirectory
    {
        #region Members

        /// <summary>
        /// CreateDataset reads this table; a null factory stored here makes creation return null.
        /// </summary>
        public Dictionary<string, DatasetFactory> m_DatasetFactories = new Dictionary<string, DatasetFactory>();
        /// <summary>
        /// SchemaDataset.EnumStart reads this directly, with its table name as the key.
        /// </summary>
        public Dictionary<string, SchemaField[]> m_Schemas = new Dictionary<string, SchemaField[]>();

        #endregion

        public DbDirectory()
        {
            RegisterSchema("schema", SchemaDataset.Schema);
        }

        public int RegisterDataset(string dsName, DatasetFactory factory, SchemaField[] fields)
        {
            // Removing first lets a later registration replace an earlier one, since Add throws on
            // a duplicate key.
            if (m_DatasetFactories.ContainsKey(dsName))
                m_DatasetFactories.Remove(dsName);
            m_DatasetFactories.Add(dsName, factory);
            RegisterSchema(dsName, fields);
            return PrxCom.HRESULT.S_OK;
        }

        private void RegisterSchema(string dsName, SchemaField[] fields)
        {
            if (m_Schemas.ContainsKey(dsName))
                m_Schemas.Remove(dsName);
            m_Schemas.Add(dsName, fields);
        }

        public IMsgSrvDataset CreateDataset(string database, string table, IMsgSrvReplyTarget replyTarget)
        {
            IMsgSrvDataset newDs = null;

            // This is checked before the factory table, so any factory registered as "schema" is
            // never used here.
            if (database == "schema")
            {
                SchemaDataset ds = new SchemaDataset(table, replyTarget);
                ds.Init(this);
                newDs = ds;
            }
            else if (m_DatasetFactories.ContainsKey(database))
            {
                DatasetFactory dsFactory = m_DatasetFactories[database];
                if (dsFactory != null)
                    newDs = dsFactory(table, replyTarget);
            }

            // An unknown database and a factory that returns null both end here and return null.
            if (newDs == null)
            {
                Log.WriteError(PrxLog.Debug.PRXD_DEBUGGER, "CreateDataset no entry for database {0}", database);
            }

            return newDs;
        }

        #region Debugger Support

        private PrxLog.InstanceLogger instanceLogger;
        private PrxLog.InstanceLogger Log
        {
            get
            {
                if (instanceLogger == null)
                    instanceLogger = new PrxLog.InstanceLogger(Debug.Log, this);
                return instanceLogger;
            }
        }
        #endregion
    }
}
