/*
 * Tracks which characters are unlocked and which one was last selected, reading the shared
 * SyncRepository and the character masters. Each change is applied to the repository with
 * ChangeImmediate and then saved at once through Parent.SaveSyncResult.
 */
using System.Linq;
using GeneratedCommon.Repository;
using OcCommon.Inventories;
using BrateVo.DotRike.DataModels;

namespace BrateVo.DotRike.Game.Children
{
    public class CharacterModel : ChildModelBase
    {
        MasterRepository Masters => Parent.Masters;
        
        SyncRepository Repository => Parent.Repository;
            
        public INotifyItemChangedInventory<Id> UnlockedCharacterIds => Repository.UnlockedCharacterIds;

        /// <summary>最後に選択したキャラクターのID なければ最初にアンロックされているキャラクター</summary>
        public int LatestSelectedCharacterId
        {
            get
            {
                // When nothing has been stored yet, the getter falls back to the first character
                // in master order that IsUnlocked accepts. First throws if there is no such
                // character.
                if (Repository.LatestSelectedCharacterId.Item != null)
                    return Repository.LatestSelectedCharacterId.Item.Value;
                
                return Masters.Characters.First(x=>IsUnlocked(x.Id)).Id;
            }
        }

        public void SetLatestSelectedCharacterId(int characterId)
        {
            Repository.ChangeImmediate(
                new SyncDifferenceItem("LatestSelectedCharacterId",
                    InventoryItemChangedArg.Update<int?>(characterId))
            );
            // Persists immediately, so the selection survives a restart without any separate save
            // call.
            Parent.SaveSyncResult();
        }

        /// <summary>アンロックされているキャラクター取得</summary>
        public bool IsUnlocked(int characterId)
        {
            var characterMaster = Masters.GetCharacter(characterId);
            //アンロック条件がない人ならば常時true
            if (characterMaster != null && characterMaster.UnlockCondition == null) return true;
            
            if (Repository.UnlockedCharacterIds.Items.Any(x=>x.Value == characterId)) return true;

            return false;
        }

        public void UnlockCharacter(int characterId)
        {
            // This guard keeps each id in UnlockedCharacterIds only once. Unlocking the same
            // character again does nothing and saves nothing.
            if (Repository.UnlockedCharacterIds.Items.Any(x=>x.Value == characterId)) return;
            
            Repository.ChangeImmediate(
                new SyncDifferenceItem("UnlockedCharacterIds",InventoryItemChangedArg.Add(new Id(characterId)))
            );
            Parent.SaveSyncResult();
        }

        public int GetBaggageCapacity(int characterMasterId)
        {
            // characterMasterId must exist in the masters, because no null check is made here
            // before ItemMaxCount is read.
            return Masters.GetCharacter(characterMasterId).ItemMaxCount;
        }
    }
}
