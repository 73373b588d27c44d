/*
 * Validates a kit template, where each row links a parent kit to a child master tool. Each child
 * is looked up once, and an unknown child is reported and left out of the checks on its issue
 * behavior and quantities. A final pass over every row, including rows whose child was not found,
 * reports duplicate rows.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

using Database.Getters;

using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace Database.Validators
{
	public static class WcfMasterToolParentChildValidator
	{
		#region Validate

		/// <summary>
		/// Each template row is one child in a kit. A ChildId with no master tool gives a validation
		/// error and is skipped by the checks below.
		/// </summary>
		public static List<ValidationError> Validate(this WcfMasterToolParentChild[] template, DbConnection dbConnection, IUserDefinedFieldCacheProvider udfCache)
		{
			var errors = new List<ValidationError>();

			var masterTools = new WcfMasterToolGetter(dbConnection, udfCache);
			// Materialized once, so GetByPrimaryKey runs once per row; rows without a master tool
			// are reported and then left out of the checks below.
			var kitWithMasterTools = template.Select(t => (kit: t, master: masterTools.GetByPrimaryKey(t.ChildId))).ToList();
			// Missing children are reported under the kit's ParentId, since no child master tool
			// exists to report under.
			errors.AddRange(kitWithMasterTools
				.Where(twc => twc.master == null)
				.Select(twc => new ValidationError(twc.kit.ParentId, ValidationErrorTypes.InvalidValue, FieldTypes.Completely, $"ChildId={twc.kit.ChildId}")));
			kitWithMasterTools.RemoveAll(twc => twc.master == null);
			// Each remaining child must have an issue behavior that is allowed in a kit.
			errors.AddRange(kitWithMasterTools
				.Where(twc => !twc.master.IssueBehavior.ValidToolChild())
				.Select(twc => WcfToolsParentChildValidator.CreateIssueBehaviorValidationError(twc.kit.ParentId, twc.kit.ChildId, twc.master.IssueBehavior)));
			errors.AddRange(kitWithMasterTools.SelectMany(twc => twc.kit.ValidateQuantities(twc.master)));

			var errorFormat = "{0}={1}; {2}={3};";
			var childErrorFormatRequired = $"{GUIStrings.MasterTool}:{GUIStrings.Kit}";
			// Rows are grouped by parent, then child, then LocationGenericsId; each group with
			// more than one row gives one Duplicate error. For example, three rows with parent 4,
			// child 9 and LocationGenericsId null give one error, not two.
			foreach (var grouping in template.GroupBy(t => t.ParentId))
			{
				int parentId = grouping.Key;
				var children = grouping.GroupBy(p => p.ChildId);
				foreach (var childParams in children)
				{
					int childId = childParams.Key;
					var distinctLocationGenericIdCheck = childParams.GroupBy(c => c.LocationGenericsId);
					foreach (var locationGenericIdCheck in distinctLocationGenericIdCheck)
					{
						int? locationGenericIdValue = locationGenericIdCheck.Key;
						bool tempMultipleRecords = locationGenericIdCheck.Count() > 1;
						if (tempMultipleRecords)
						{
							errors.Add(new ValidationError(parentId, ValidationErrorTypes.Duplicate, FieldTypes.Completely, string.Format(errorFormat, "ChildId", childId, "LocationGenericsId", locationGenericIdValue), childErrorFormatRequired));
						}
					}
				}
			}

			return errors;
		}

		/// <summary>
		/// MinQuantity must be above zero. ReloadQuantity is optional: durable children may not
		/// have one, and for others it must not be below MinQuantity, so Min 5 with Reload 3 fails
		/// while Reload 5 passes.
		/// </summary>
		public static List<ValidationError> ValidateQuantities(this WcfMasterToolParentChild kitTemplateTool, WcfMasterTool childMaster)
		{
			var errors = new List<ValidationError>();

			if (kitTemplateTool.MinQuantity <= 0.0M)
			{
				errors.Add(new ValidationError(kitTemplateTool.ParentId, ValidationErrorTypes.InvalidValue, FieldTypes.MinQuantity, kitTemplateTool.MinQuantity.ToString(), "> 0"));
			}

			if (kitTemplateTool.ReloadQuantity != null)
			{
				if (childMaster.IssueBehavior.IsDurable())
				{
					errors.Add(new ValidationError(kitTemplateTool.ParentId, ValidationErrorTypes.InvalidValue, FieldTypes.ReloadQuantity, childMaster.IssueBehavior.ToString()));
				}
				else if (kitTemplateTool.ReloadQuantity < kitTemplateTool.MinQuantity)
				{
					errors.Add(new ValidationError(kitTemplateTool.ParentId, ValidationErrorTypes.InvalidValue, FieldTypes.ReloadQuantity, $"{kitTemplateTool.ReloadQuantity} < {kitTemplateTool.MinQuantity}"));
				}
			}

			return errors;
		}

		#endregion Validate
	}
}
