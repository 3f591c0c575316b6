/*
 * Records which dramas the player has read in the synced repository, keyed by category, drama id
 * and character. Unread checks scan those records, and each change is applied at once and followed
 * by a save of the sync result.
 */
using BrateVo.Bcl;
using BrateVo.DotRike.DataModels;
using OcCommon.Inventories;
using GeneratedCommon.Repository;

namespace BrateVo.DotRike.Game.Children
{
    public class ReadDramaModel : ChildModelBase
    {
        MasterRepository Masters
        {
            get { return Parent.Masters; }
        }

        public void SetDramaAsRead(DramaCategory category, int dramaId, int characterMasterId)
        {
            var item = CreateReadDrama(category, dramaId, characterMasterId);
            // The record id is packed from the three key values, so the same drama and character
            // always produce the same id.
            var changeSet = new SyncDifferenceItem(nameof(SyncRepository.ReadDramas), InventoryItemChangedArg.Add(item));
            Parent.Repository.ChangeImmediate(changeSet);
            Parent.SaveSyncResult();
        }

        private ReadDrama CreateReadDrama(DramaCategory category, int dramaId, int characterMasterId)
        {
            return new ReadDrama(CalcId(category, dramaId, characterMasterId), category, dramaId, characterMasterId);
        }

        private bool IsRead(DramaCategory category, int dramaId, int? characterMasterId)
        {
            foreach (var item in Parent.Repository.ReadDramas.Items)
            {
                if (item.Category == category && item.DramaId == dramaId)
                {
                    // A null character matches any record with the same category and drama;
                    // otherwise the scan moves past records for other characters and keeps
                    // looking.
                    if (characterMasterId != null)
                    {
                        if (item.CharacterMasterId != characterMasterId)
                            continue;
                        return true;
                    }
                    return true;
                }
            }
            return false;
        }

        public bool IsUnread(DramaCategory category, int dramaId, int? characterMasterId)
        {
            return !IsRead(category, dramaId, characterMasterId);
        }

        public void ClearReadDramas()
        {
            // Replaces the read list through a Reset change given null, then saves.
            var changeSet = new SyncDifferenceItem(nameof(SyncRepository.ReadDramas), InventoryItemChangedArg.Reset<ReadDrama>(null));
            Parent.Repository.ChangeImmediate(changeSet);
            Parent.SaveSyncResult();
        }

        /// <summary>
        /// 既読ドラマIDを求める
        /// </summary>
        private long CalcId(DramaCategory category, int dramaId, int characterMasterId)
        {
            // Packs the key as character << 28, scene << 8, category in 64 bits; for example
            // character 1, scene 2, category 3 gives 268435971. Scene needs to fit in 20 bits and
            // category in 8, or neighbouring fields overlap.
            return (long)characterMasterId << 28 | dramaId << 8 | (int)category;
        }
    }
}
