/*
 * Keeps one SyncResult in the file "SyncResult.dat1" inside the "SyncResult" folder. It passes the
 * serializer and AES key to the SaveDataStorage base.
 */
using OcCommon.Storage;
using GeneratedCommon.Serialization;
using BrateVo.DotRike.DataModels;

namespace BrateVo.DotRike.Game
{
    public class SyncResultStorage : SaveDataStorage<SyncResult>
    {
        const string DataFileExtension = ".dat1";
        readonly string _filePath;

        public SyncResultStorage(IStorage storage, ISerializerFactory serializer, string aesKey) : base(storage.OpenFolder(StorageFolderNames.SyncResultKey), serializer, aesKey, true)
        {
            // The file name is relative to the folder opened in the base constructor call.
            _filePath = StorageFolderNames.SyncResultKey + DataFileExtension;
        }

        public SyncResult Load()
        {
            return LoadStorage(_filePath);
        }

        public void Save(SyncResult result)
        {
            SaveStorage(_filePath, result);
        }

        /// <summary>
        /// Serialize and Deserialize give the stored byte form without touching the file.
        /// </summary>
        public byte[] Serialize(SyncResult saveData)
        {
            return SerializeStorage(saveData);
        }

        public SyncResult Deserialize(byte[] data)
        {
            return DeserializeStorage(data);
        }

        internal void Clear()
        {
            // Deletes only this file and leaves the folder in place.
            DeleteStorage(_filePath);
        }

        public static void Clear(IStorage storage)
        {
            // The static form wipes the whole folder when it exists and does nothing when it does
            // not. It needs no instance.
            if (storage.Exists(StorageFolderNames.SyncResultKey))
            {
                storage.OpenFolder(StorageFolderNames.SyncResultKey).DeleteAll();
            }
        }
    }
}
