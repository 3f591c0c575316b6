// Stand-in for the outside library OcCommon.Resource: bundled resources read from a folder.
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace OcCommon.Resource
{
    public interface IResourceProvider
    {
        Task<string> LoadTextAsync(string path, CancellationToken ct);
    }

    public class FolderResourceProvider : IResourceProvider
    {
        readonly string _root;

        public FolderResourceProvider(string root)
        {
            _root = root;
        }

        public Task<string> LoadTextAsync(string path, CancellationToken ct) => File.ReadAllTextAsync(Path.Combine(_root, path), ct);
    }
}
