/*
 * Tracks read tips per dungeon in the synced repository, adding one record per call and saving
 * right away.
 */
using BrateVo.Bcl;
using BrateVo.DotRike.DataModels;
using OcCommon.Inventories;
using GeneratedCommon.Repository;
using System.Linq;

namespace BrateVo.DotRike.Game.Children
{
    public class ReadTipsModel : ChildModelBase
    {
        public void SetTipsAsRead(int dungeonId, int tipsId)
        {
            // New ids are one past the current maximum, starting at 0 on an empty list; for
            // example, existing ids 0 and 3 give 4. Marking the same tip twice adds a second
            // record.
            int newId = 0;
            if (Parent.Repository.ReadTips.Items.Any())
                newId = Parent.Repository.ReadTips.Items.Max(x => x.Id) + 1;

            var readTips = new ReadTips(newId, dungeonId, tipsId);
            var changeSet = new SyncDifferenceItem(nameof(SyncRepository.ReadTips), InventoryItemChangedArg.Add(readTips));
            Parent.Repository.ChangeImmediate(changeSet);
            Parent.SaveSyncResult();
        }

        private bool IsRead(int dungeonId, int tipsId)
        {
            // Linear scan; any record with a matching dungeon and tip counts as read.
            foreach (var item in Parent.Repository.ReadTips.Items)
                if (item.DungeonId == dungeonId && item.TipsId == tipsId)
                    return true;

            return false;
        }

        public bool IsUnread(int dungeonId, int tipsId)
        {
            return !IsRead(dungeonId, tipsId);
        }

        public void ClearReadTips()
        {
            var changeSet = new SyncDifferenceItem(nameof(SyncRepository.ReadTips), InventoryItemChangedArg.Reset<ReadTips>(null));
            Parent.Repository.ChangeImmediate(changeSet);
            Parent.SaveSyncResult();
        }
    }
}
