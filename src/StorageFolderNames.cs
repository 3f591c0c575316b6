/*
 * Names the storage folders for sync results, options and Gdpr data, and Keys lists all three.
 */
namespace BrateVo.DotRike.Game
{
    public class StorageFolderNames
    {
        public static readonly string[] Keys = new[] { SyncResultKey, OptionKey, GdprKey };
        public const string SyncResultKey = "SyncResult";
        public const string OptionKey = "Option";
        public const string GdprKey = "Gdpr";
    }
}
