/*
 * Represents one parent-to-child link between tools, where the child id may be absent and a
 * generic location id may be set. The helpers walk a flat list of such links. GetParent matches on
 * ChildId and GetChildren on ParentId. GetAncestors climbs parent links recursively,
 * GetDescendants descends child links, and GetFamily joins the two. The links must form no cycle,
 * because a cycle makes the recursion never end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
	[Serializable]
	[DataContract]
	public class WcfToolsParentChild : I_IdObject, ILoggable
	{
		private WcfToolsParentChild() { }

		/// <summary>
		/// Chains to the four-argument constructor for the shared ids, then adds the new child
		/// tool.
		/// </summary>
		public WcfToolsParentChild(int parentId
		                           , int? childId
		                           , int? locationGenericsId
		                           , WcfToolChangeUpdate newChildTool
		                           , int? topParentId = null)
			: this(parentId, childId, locationGenericsId, topParentId)
		{
			LocationGenericsId = locationGenericsId;
			NewChildTool = newChildTool;
		}

		public WcfToolsParentChild(int parentId
		                           , int? childId
		                           , int? locationGenericsId
		                           , int? childMasterId
		                           , int? topParentId = null)
			: this(parentId, childId, locationGenericsId, topParentId)
		{
			ChildMasterId = childMasterId;
		}

		public WcfToolsParentChild(int parentId
			, int? childId
			, int? locationGenericsId
			, int? topParentId = null)
		{
			ParentId = parentId;
			ChildId = childId;
			LocationGenericsId = locationGenericsId;
			TopParentId = topParentId;
		}

		[System.Runtime.Serialization.DataMember]
		public int ParentId { get; set; }

		[System.Runtime.Serialization.DataMember]
		public int? LocationGenericsId { get; set; }

		[System.Runtime.Serialization.DataMember]
		public int? ChildId { get; set; }

		[System.Runtime.Serialization.DataMember]
		public int? TopParentId { get; set; }

		[System.Runtime.Serialization.DataMember]
		public int? ChildMasterId { get; set; }

		[System.Runtime.Serialization.DataMember]
		public WcfToolChangeUpdate NewChildTool { get; set; }

		public string LogInfo()
		{
			var log = new StringBuilder();
			log.Append($"{nameof(ParentId)} = {ParentId}; ");
			log.Append($"{nameof(LocationGenericsId)} = {LocationGenericsId}; ");
			log.Append($"{nameof(ChildId)} = {ChildId}; ");
			// A null TopParentId is written as "unknown"; other null ids leave nothing after the
			// equals sign.
			log.Append($"{nameof(TopParentId)} = " + (TopParentId?.ToString() ?? "unknown") + "; ");
			log.Append($"{nameof(ChildMasterId)} = {ChildMasterId}; ");
			if (NewChildTool != null)
			{
				log.Append("NewChildTool = " + NewChildTool.LogInfo() + "; ");
			}
			return log.ToString();
		}

		/// <summary>
		/// A link without a child reports -1.
		/// </summary>
		public int Id => ChildId ?? -1;

		public bool IsMatch(WcfToolsParentChild other)
		{
			// A null generic location id counts as -1, so null and -1 match. A null other throws
			// NullReferenceException.
			return ParentId == other.ParentId && ChildId == other.ChildId && (LocationGenericsId ?? -1) == (other.LocationGenericsId ?? -1);
		}

	}

	public static class WcfToolsParentChildHelpers
	{
		public static List<WcfToolsParentChild> GetFamily(this List<WcfToolsParentChild> parentChilds, int toolId)
		{
			// Ancestors come first, from the topmost link down to the tool's own link to its
			// parent, followed by every link below the tool.
			return parentChilds.GetAncestors(toolId).Concat(parentChilds.GetDescendants(toolId)).ToList();
		}
		public static List<WcfToolsParentChild> GetAncestors(this List<WcfToolsParentChild> parentChilds, int toolId)
		{
			return GetAncestors(toolId);
			List<WcfToolsParentChild> GetAncestors(int toolIdRecursive)
			{
				// Only the first link that names this tool as a child is followed. For links 1→2
				// and 2→3, GetAncestors(3) finds 2→3, recurses on 2 to find 1→2, stops at 1, and
				// returns [1→2, 2→3].
				var parent = parentChilds.GetParent(toolIdRecursive);
				if (parent == null) return new List<WcfToolsParentChild>();
				var ancestors = GetAncestors(parent.ParentId);
				ancestors.Add(parent);
				return ancestors;
			}
		}

		public static WcfToolsParentChild GetParent(this List<WcfToolsParentChild> parentChilds, int toolId)
		{
			return parentChilds.FirstOrDefault(tpc => tpc.ChildId == toolId);
		}

		public static List<WcfToolsParentChild> GetDescendants(this List<WcfToolsParentChild> parentChilds, int toolId)
		{
			return GetDescendants(toolId);
			List<WcfToolsParentChild> GetDescendants(int toolIdRecursive)
			{
				// With links 1→2, 1→3 and 2→4, GetDescendants(1) returns [1→2, 1→3, 2→4]. ToList
				// forces the deferred Concat and SelectMany at each level.
				var children = parentChilds.GetChildren(toolIdRecursive);
				// Links without a ChildId are listed but not descended into; order is
				// breadth of direct children first, then each subtree.
				return children.Concat(children.Where(tpc => tpc.ChildId.HasValue).SelectMany(tpc => GetDescendants(tpc.ChildId.Value))).ToList();
			}
		}

		public static List<WcfToolsParentChild> GetChildren(this List<WcfToolsParentChild> parentChilds, int toolId)
		{
			// Links with a null ChildId are included, so they appear in descendant lists but have
			// nothing below them.
			return parentChilds.Where(tpc => tpc.ParentId == toolId).ToList();
		}
	}
}
