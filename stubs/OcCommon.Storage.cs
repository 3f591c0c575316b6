// Stand-in for the outside library OcCommon.Storage: folder-backed storage, a key-value store with one
// text file per key, and AES-encrypted save data written through an ISerializerFactory.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using GeneratedCommon.Serialization;

namespace OcCommon.Storage
{
    public interface IStorage
    {
        IStorage OpenFolder(string name);
        bool Exists(string name);
        byte[] ReadBytes(string name);
        void WriteBytes(string name, byte[] data);
        void DeleteFile(string name);
        /// <summary>Deletes the contents of this folder.</summary>
        void DeleteAll();
        /// <summary>Deletes this folder itself.</summary>
        void Delete();
    }

    public class FolderStorage : IStorage
    {
        readonly string _path;

        public FolderStorage(string path)
        {
            _path = path;
        }

        string PathOf(string name) => Path.Combine(_path, name);

        public IStorage OpenFolder(string name) => new FolderStorage(PathOf(name));

        public bool Exists(string name) => File.Exists(PathOf(name)) || Directory.Exists(PathOf(name));

        public byte[] ReadBytes(string name) => File.Exists(PathOf(name)) ? File.ReadAllBytes(PathOf(name)) : null;

        public void WriteBytes(string name, byte[] data)
        {
            Directory.CreateDirectory(_path);
            File.WriteAllBytes(PathOf(name), data);
        }

        public void DeleteFile(string name)
        {
            if (File.Exists(PathOf(name))) File.Delete(PathOf(name));
        }

        public void DeleteAll()
        {
            if (!Directory.Exists(_path)) return;
            foreach (var dir in Directory.GetDirectories(_path)) Directory.Delete(dir, true);
            foreach (var file in Directory.GetFiles(_path)) File.Delete(file);
        }

        public void Delete()
        {
            if (Directory.Exists(_path)) Directory.Delete(_path, true);
        }
    }

    public class LocalFolderKeyValueStorage
    {
        readonly IStorage _folder;

        public LocalFolderKeyValueStorage(IStorage folder)
        {
            _folder = folder;
        }

        /// <summary>Null when the key was never written.</summary>
        public string Read(string key)
        {
            var data = _folder.ReadBytes(key);
            return data == null ? null : Encoding.UTF8.GetString(data);
        }

        public void Write(string key, string value) => _folder.WriteBytes(key, Encoding.UTF8.GetBytes(value));
    }

    public abstract class SaveDataStorage<T>
    {
        readonly ISerializerFactory _serializer;
        readonly byte[] _key;
        readonly bool _encrypt;

        protected SaveDataStorage(IStorage folder, ISerializerFactory serializer, string aesKey, bool encrypt)
        {
            Storage = folder;
            _serializer = serializer;
            _key = SHA256.HashData(Encoding.UTF8.GetBytes(aesKey));
            _encrypt = encrypt;
        }

        protected IStorage Storage { get; }

        /// <summary>default(T) when the file does not exist.</summary>
        protected T LoadStorage(string fileName)
        {
            var data = Storage.ReadBytes(fileName);
            return data == null ? default : DeserializeStorage(data);
        }

        protected void SaveStorage(string fileName, T data) => Storage.WriteBytes(fileName, SerializeStorage(data));

        protected void DeleteStorage(string fileName) => Storage.DeleteFile(fileName);

        protected byte[] SerializeStorage(T data)
        {
            var plain = Encoding.UTF8.GetBytes(_serializer.SerializeToString(data));
            if (!_encrypt) return plain;
            using (var aes = Aes.Create())
            {
                aes.Key = _key;
                var iv = aes.IV;
                var cipher = aes.EncryptCbc(plain, iv);
                var result = new byte[iv.Length + cipher.Length];
                iv.CopyTo(result, 0);
                cipher.CopyTo(result, iv.Length);
                return result;
            }
        }

        protected T DeserializeStorage(byte[] data)
        {
            var plain = data;
            if (_encrypt)
            {
                using (var aes = Aes.Create())
                {
                    aes.Key = _key;
                    var ivLength = aes.BlockSize / 8;
                    plain = aes.DecryptCbc(data.AsSpan(ivLength), data.AsSpan(0, ivLength));
                }
            }
            return _serializer.DeserializeFromString<T>(Encoding.UTF8.GetString(plain));
        }
    }
}
