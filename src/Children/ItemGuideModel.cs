/*
 * Finds the item guides that apply to an item from the master guide list. Only valid guides with a
 * condition are considered. A guide matches either by item category or by an explicit list of item
 * master ids. Category matches are placed ahead of id matches in the returned array.
 */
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
			LinkedList<ItemGuideMaster> matchedGuides = null;

			foreach(var itemGuide in Masters.ItemGuides)
			{
				if(!itemGuide.IsValid) { continue; }
				var conditionBase = itemGuide.Condition;
				if(conditionBase == null) { continue; }
				// The list is created once the first guide with a condition is seen, and an empty
				// array is returned if none exist.
				if(matchedGuides == null) { matchedGuides = new LinkedList<ItemGuideMaster>(); }

				switch(conditionBase.Discriminator)
				{
					case ItemGuideConditionType.ItemCategory:
						var categoryCondition = (ItemGuideConditionCategory)conditionBase;
						// Here continue skips to the next guide in the foreach loop. Conditions of
						// any other type match nothing.
						if(categoryCondition.ItemCategory != itemMaster.Type) { continue; }
						// AddFirst reverses category matches relative to master order: category
						// guides A then C, plus id guide B, yield C, A, B.
						matchedGuides.AddFirst(itemGuide);
						break;

					case ItemGuideConditionType.ItemMasterId:
						var masterIdCondition = (ItemGuideConditionMasterId)conditionBase;
						if(masterIdCondition.ItemMasterIds != null && masterIdCondition.ItemMasterIds.Contains(itemMaster.Id))
						{
							matchedGuides.AddLast(itemGuide);
						}
						break;
				}
			}

			if(matchedGuides != null) { return matchedGuides.ToArray(); }
			return Enumerable.Empty<ItemGuideMaster>().ToArray();
		}
	}
}
