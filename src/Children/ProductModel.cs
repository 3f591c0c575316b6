/*
 * Turns a product master into its in-game effect, optionally after charging gold or medals from
 * the player's item balances. The paying methods check the price type and the balance, deduct the
 * cost first, and then hand the master to a private dispatcher. The dispatcher unlocks or grants
 * one thing, chosen by which link on the master is set. Purchase by id grants without any charge.
 */
using BrateVo.Bcl;
using BrateVo.DotRike.DataModels;
using BrateVo.DotRike.Utility;
using OcCommon.Inventories;
using System.Reactive.Linq;

namespace BrateVo.DotRike.Game.Children
{
    public class ProductModel : ChildModelBase
    {
        MasterRepository Masters
        {
            get { return Parent.Masters; }
        }

        SyncRepository Repository
        {
            get { return Parent.Repository; }
        }

        public INotifyItemChangedItem<int> Gold
        {
            get { return Repository.Gold; }
        }

        /// <summary>
        /// Medal comes from the item model, while Gold here comes straight from the sync
        /// repository.
        /// </summary>
        public INotifyItemChangedItem<int> Medal
        {
            get { return Parent.ItemModel.Medal; }
        }

        public void Purchase(int productMasterId)
        {
            var productMaster = Parent.Masters.GetProduct(productMasterId);
            this.Purchase(productMaster);
        }

        /// <param name="master">受け取る商材マスタにはPriceが必要です</param>
        public bool PurchaseWithGold(ProductMaster master)
        {
            // A missing price or a non-gold price rejects the purchase before any gold is taken.
            if (master.Price == null || master.Price.Discriminator != PriceType.Gold)
                return false;

            if (!PurchaseWithGold(((PriceGold)master.Price).Value))//ゴールドを減らす
                return false;

            Purchase(master);

            return true;
        }

        /// <param name="price">消費する金額</param>
        public bool PurchaseWithGold(int price)
        {
            // A balance equal to the price is enough; for example, 100 gold buys at price 100 and
            // leaves 0.
            if (Parent.ItemModel.Gold.Item < price) //価格が足りないなら
                return false;

            Parent.ItemModel.AddGold(-price); //価格分マイナス

            return true;
        }

        /// <param name="master">受け取る商材マスタにはPriceが必要です</param>
        public bool PurchaseWithMedal(ProductMaster master)
        {
            if (master.Price == null)
                return false;

            // The overload below also checks that this is a medal price, so a gold-priced master
            // fails here with nothing charged.
            if (!PurchaseWithMedal(master.Price)) //メダルを減らす
                return false;

            Purchase(master);

            return true;
        }

        public bool PurchaseWithMedal(Price price)
        {
            if (price == null || price.Discriminator != PriceType.Medal)
                return false;

            var priceMedal = (PriceMedal)price;
            if (Parent.ItemModel.Medal.Item < priceMedal.Value) //価格が足りないなら
                return false;

            Parent.ItemModel.AddMedal(-priceMedal.Value); //価格分マイナス

            return true;
        }

        private void Purchase(ProductMaster master)
        {
            // Links are tested in this order and only the first non-null one acts, so a master
            // with several links set gets only the earliest effect; a master with none does
            // nothing.
            if (master.CharacterMaster != null)
                Parent.CharacterModel.UnlockCharacter(master.CharacterMaster.Id);
            else if (master.DungeonMaster != null)
                Parent.DungeonModel.UnlockDungeon(master.DungeonMaster.Id);
            else if (master.ExpeditionMaster != null)
                Parent.ExpeditionModel.UnlockExpedition(master.ExpeditionMaster.Id);
            else if (master.GameSettingMasterStorehouse != null) //倉庫容量拡張
                Parent.ItemModel.ExtendStorehouseCapacity(master.Id);
            else if (master.GameSettingMasterDungeon != null)
            {
                // Both checks run, so one product id can unlock salvage and the boost items
                // together; an id matching neither does nothing.
                if (master.GameSettingMasterDungeon.SalvageProductMasterId == master.Id)
                    Parent.DungeonModel.UnlockDungeonSalvation(); //救出機能開放
                if (master.GameSettingMasterDungeon.BoostProductMasterId == master.Id)
                    Parent.HomeModel.PurchasedBoostItem(); //ブーストアイテム全開放
            }
            else if (master.GameSettingMasterHome != null) //広告非表示ロック解除
                Parent.HomeModel.UnlockHideAdBanner();
            else if (master.ExpeditionTicketMaster != null)
                Parent.ExpeditionModel.AddExpeditionTicket(null, master.ExpeditionTicketMaster.Value); //遠征チケットを追加
            else if (master.ShopMaster != null)
                Parent.ShopModel.AddPurchasedShopMasterId(master.ShopMaster.Id); //購入済ショップマスター追加
        }
    }
}
