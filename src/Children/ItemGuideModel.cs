using System.Collections.Generic;
using System.Linq;

namespace BrateVo.DotRike.Game.Children
{
	public class ItemGuideModel : ChildModelBase
	{
		MasterRepository Masters { get { return Parent.Masters; } }
		ReadDramaModel ReadDrama { get { return Parent.ReadDramaModel; } }

		public ItemGuideMaster GetItemGuideMaster(int masterId)
		{
			return Masters.GetItemGuide(masterId);
		}

		public ItemGuideMaster[] MatchAll(ItemMaster itemMaster)
		{
			// The list is created on the first guide that is valid and has a condition. With none,
			// an empty array is returned.
			LinkedList<ItemGuideMaster> tmp = null;

			foreach(var itemGuide in Masters.ItemGuides)
			{
				if(!itemGuide.IsValid) { continue; }
				var conditionBase = itemGuide.Condition;
				if(conditionBase == null) { continue; }
				if(tmp == null) { tmp = new LinkedList<ItemGuideMaster>(); }

				switch(conditionBase.Discriminator)
				{
					case ItemGuideConditionType.ItemCategory:
						var c0 = (ItemGuideConditionCategory)conditionBase;
						// Category matches are added to the front, so they come first, in reverse
						// master order.
						if(c0.ItemCategory != itemMaster.Type) { continue; }
						tmp.AddFirst(itemGuide);
						break;

					case ItemGuideConditionType.ItemMasterId:
						var c1 = (ItemGuideConditionMasterId)conditionBase;
						if(c1.ItemMasterIds != null && c1.ItemMasterIds.Contains(itemMaster.Id))
						{
							// Id matches are appended after all category matches, in master order.
							// A null id list matches nothing.
							tmp.AddLast(itemGuide);
						}
						break;
				}
			}

			if(tmp != null) { return tmp.ToArray(); }
			return Enumerable.Empty<ItemGuideMaster>().ToArray();
		}
	}
}
