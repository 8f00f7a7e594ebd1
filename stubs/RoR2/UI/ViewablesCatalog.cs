// Stand-in for the game's catalog of viewable (notification) nodes (not the game's code): a tree of named nodes whose
// shouldShowUnviewed tells whether a profile still has something new to see there.
using System;
using System.Collections.Generic;
using System.Linq;

namespace RoR2
{
    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            readonly List<Node> children = new();
            public Node parent { get; private set; }
            public Func<UserProfile, bool> shouldShowUnviewed;

            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name;
                this.isFolder = isFolder;
                shouldShowUnviewed = DefaultShouldShowUnviewed;
                SetParent(parent);
            }

            // Folders end with '/', so a level node reads like "/Folder/Sub/Leaf".
            public string fullName => (parent != null ? parent.fullName : "") + name + (isFolder ? "/" : "");

            public void SetParent(Node newParent)
            {
                if (parent == newParent) return;
                parent?.children.Remove(this);
                parent = newParent;
                parent?.children.Add(this);
            }

            public IEnumerable<Node> Descendants()
            {
                foreach (var child in children)
                {
                    yield return child;
                    foreach (var d in child.Descendants()) yield return d;
                }
            }

            // A folder shows while any child shows; a leaf shows until the profile has viewed it.
            bool DefaultShouldShowUnviewed(UserProfile userProfile)
            {
                if (userProfile == null) return false;
                if (isFolder) return children.Any(c => c.shouldShowUnviewed != null && c.shouldShowUnviewed(userProfile));
                return !userProfile.HasViewedViewable(fullName);
            }
        }

        static readonly Node rootNode = new("", true);
        public static event Action onAvailabilityChanged;

        public static void AddNodeToRoot(Node node)
        {
            node.SetParent(rootNode);
            onAvailabilityChanged?.Invoke();
            UI.ViewableTag.RefreshAll();
        }

        public static Node FindNode(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return null;
            if (fullName == rootNode.fullName) return rootNode;
            return rootNode.Descendants().FirstOrDefault(n => n.fullName == fullName);
        }
    }
}
