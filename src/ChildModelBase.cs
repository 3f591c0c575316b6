using System.Collections.Generic;

namespace BrateVo.DotRike.Game
{
    public abstract class ChildModelBase
    {
        protected GameModel Parent { get; private set; }

        /// <summary>Links each child to its parent and returns the children.</summary>
        public static IEnumerable<ChildModelBase> Initialize(GameModel parent, params ChildModelBase[] children)
        {
            foreach (var child in children)
            {
                child.Parent = parent;
            }
            return children;
        }
    }
}
