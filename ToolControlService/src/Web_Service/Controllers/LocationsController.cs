/*
 * Exposes token-authorized HTTP endpoints for locations, location templates, location types, log
 * actions, maintenance types and master maintenances. Each action passes ApiControllerHelper a
 * permission value or a permission callback, plus lambdas that receive a DbConnection, read rows
 * through getter classes and wrap them in Api* models. Location writes work in two stages. The
 * first lambda loads or builds the record and reports the location id the request belongs to. The
 * second validates the location type and runs a LocationServiceUpdater through
 * SystemService.mMediator. The second stage reads the record that the first stored in a captured
 * local, so it relies on the first having run.
 */
using Database.DataObjects;
using Database.Getters;
using ToolControlService.UpdateManagers;
using ToolControlService.Web_Service.Models;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.EventLog;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service.Controllers
{
	[TokenAuthorizer]
	
	public class LocationsController : ApiController
	{
		/// <summary>
		/// Returns a page of locations, by default 50 rows starting at offset 0. Null filter
		/// arguments are handed to FilterBy unchanged. The location id given to the helper is
		/// locationId when supplied, otherwise EventLog.ROOT_LOCATION_ID.
		/// </summary>
		[HttpGet, Route("api/locations")]
		public HttpResponseMessage Get(int offset=0, int limit=50, string includes=null, bool? deactivated=null, 
			string customerId=null, int? templateId=null, int? locationType=null, int? locationId=null)
		{
			return ApiControllerHelper.GetHelper<ApiLocation>(Request, offset, limit, Permissions.LOCATIONS_PAGE, 
				(DbConnection dbConnection, int off, int lim, out int count)=>
			{
				// FilterBy fills the count out parameter along with the page of rows, which are
				// then wrapped one by one in ApiLocation.
				return new LocationWithRelationshipInfoGetter(dbConnection).FilterBy(off, lim, out count, deactivated, customerId, templateId, locationType, locationId)
					.Select((LocationWithRelationshipInfo twr) =>
					{
						return new ApiLocation(twr);
					}).ToList();
			}, locationId ?? EventLog.ROOT_LOCATION_ID, includes);
		}

		/// <summary>
		/// GetItem reports the requested id as the location id even when no row exists; in that
		/// case the item it returns is null.
		/// </summary>
		[HttpGet, Route("api/locations/{id}")]
		public HttpResponseMessage Get(int id, string includes=null)
		{
			return ApiControllerHelper.GetHelper<ApiLocation>(Request, Permissions.LOCATIONS_PAGE, (DbConnection dbConnection, out int locationId) =>
			{
				return GetItem(dbConnection, id, out locationId);
			}, includes);
		}

		[Route("api/locations/{id}"), HttpDelete]
		public HttpResponseMessage Delete(int id)
		{
			// Deleting requires the add-or-remove permission of the location's type. The
			// permission is read from the update built below, so it depends on the loaded
			// location.
			List<Permissions> getPermissions(WcfLocationUpdate update)
			{
				return new List<Permissions> { update.Location.LocationType.GetPermissionToAddOrRemoveLocationType() };
			}
			// Shared by both lambdas: the first stores the loaded row here, and the second
			// validates it and returns it.
			LocationWithRelationshipInfo locationWithRelationshipInfo = null;
			return ApiControllerHelper.DeleteHelper(Request, getPermissions,
				(DbConnection dbConnection, out int locationId) =>
				{
					locationWithRelationshipInfo = new LocationWithRelationshipInfoGetter(dbConnection).GetByPrimaryKey(id);
					// An unknown id produces a null update and a location id of -1.
					if (locationWithRelationshipInfo == null) { locationId = -1; return null; }
					locationId = locationWithRelationshipInfo.Location.Id;
					// Deletion is a soft delete. The row is marked deactivated and sent through
					// the same updater used for other changes.
					locationWithRelationshipInfo.Location.Deactivated = true;
					return new WcfLocationUpdate { Location = locationWithRelationshipInfo.Location };
				},
				(WcfLocationUpdate update, int locationId, int requesterId) =>
				{
					// Validation runs after the record is loaded and before the updater executes,
					// so a type whose ApiCanModify is false is refused before any update runs.
					ApiValidatePostPatchOrDelete(locationWithRelationshipInfo, "delete");
					var updater = new LocationServiceUpdater(update, SystemService.mMediator.UserDefinedFieldCache);
					SystemService.mMediator.ExecuteUpdater(updater, requesterId);
					return new ApiLocation(locationWithRelationshipInfo);
				});
		}


		[HttpPost, Route("api/locations")]
		public HttpResponseMessage Post(ModelWrapper<ApiLocation> location)
		{
			List<Permissions> getPermissions(WcfLocationUpdate update)
			{
				return new List<Permissions> { update.Location.LocationType.GetPermissionToAddOrRemoveLocationType() };
			}
			LocationWithRelationshipInfo locationWithRelationshipInfo = null;
			return ApiControllerHelper.PostHelper(location, Request, getPermissions,
				(DbConnection dbConnection, out int locationId) =>
				{
					// A parent id is required because it serves both as the location id reported
					// to the helper and as the ParentId of the update.
					locationWithRelationshipInfo = location.Data.UpdateObject;
					if (!locationWithRelationshipInfo.ParentId.HasValue)
					{
						throw new ToolControlSystem.ToolControlException(new ToolControlSystem.ConditionInfo(ToolControlSystem.Enums.ConditionCodes.VALUE_MISSING, ConditionLocations.API_LOCATIONS_POST, "Location must have a parent location defined"));
					}
					// Any id sent by the client is replaced with -1 before the update. After
					// ExecuteUpdater, the id is copied back from update.Location.Id into the
					// returned model.
					locationWithRelationshipInfo.Location.Id = -1;
					locationId = locationWithRelationshipInfo.ParentId.Value;
					return new WcfLocationUpdate { Location = locationWithRelationshipInfo.Location, ParentId = locationWithRelationshipInfo.ParentId.Value };
				},
				(WcfLocationUpdate update, int locationId, int requesterId) =>
				{
					ApiValidatePostPatchOrDelete(locationWithRelationshipInfo, "post");
					var updater = new LocationServiceUpdater(update, SystemService.mMediator.UserDefinedFieldCache);
					SystemService.mMediator.ExecuteUpdater(updater, requesterId);
					locationWithRelationshipInfo.Location.Id = update.Location.Id;
					return new ApiLocation(locationWithRelationshipInfo);
				});
		}



		/// <summary>
		/// Throws ILLEGAL_OPERATION when the location's type reports ApiCanModify false.
		/// requestType only fills the message, for example "Attempted to delete ..." followed by
		/// the type.
		/// </summary>
		private void ApiValidatePostPatchOrDelete(LocationWithRelationshipInfo loc, string requestType)
		{
			if (!loc.Location.LocationType.ApiCanModify())
			{
				throw new ToolControlSystem.ToolControlException(new ToolControlSystem.ConditionInfo(ToolControlSystem.Enums.ConditionCodes.ILLEGAL_OPERATION, ConditionLocations.API_LOCATIONS_VALIDATE, $"Attempted to {requestType} a forbiden location type: {loc.Location.LocationType}"));
			}
		}

		[Route("api/locations/{id}"), HttpPatch]
		public HttpResponseMessage Patch(int id, ModelWrapper<ApiLocation> location)
		{
			// The parsed body, shared by the local function and both lambdas below.
			var locationData = location?.Data;
			// Reports a parent change only when the body's relationships hold a "parent" entry
			// whose text parses as an int different from the current ParentId. For example, with
			// current parent 5, "7" yields true with newParentId 7, while "5", an empty value or
			// "abc" yields false. newParentId starts at -1, and TryParse overwrites it whenever it
			// runs (0 on a failed parse).
			bool applyRelationships(LocationWithRelationshipInfo locationWithRelationships, out int newParentId)
			{
				newParentId = -1;
				if (locationWithRelationships != null && locationData.RelationshipDictionary.ContainsKey("parent"))
				{
					var oldParentId = locationWithRelationships.ParentId;
					var s = locationData.RelationshipDictionary["parent"]?.ToString();
					if (!string.IsNullOrEmpty(s) && int.TryParse(s, out newParentId) && (newParentId != oldParentId))
					{
						return true;
					}
				}
				return false;
			}
			return ApiControllerHelper.PatchHelper(id, location, Request,
				(LocationWithRelationshipInfo locationWithRelationships) =>
				{
					// Required permissions grow with the patch. Any attribute change needs the
					// type's edit-info permission, and a parent change also needs the
					// add-or-remove permission. A patch with neither returns an empty list.
					var permissions = new List<Permissions>();
					if (locationData.AttributeDictionary != null && locationData.AttributeDictionary.Count > 0)
					{
						permissions.Add(locationWithRelationships.Location.LocationType.GetCanEditInfoPermission());
					}
					if (applyRelationships(locationWithRelationships, out int newParentId))
					{
						permissions.Add(locationWithRelationships.Location.LocationType.GetPermissionToAddOrRemoveLocationType());
					}
					return permissions;
				},
				(DbConnection dbConnection, out int patchLocationId) =>
				{
					var existingLocation = new LocationWithRelationshipInfoGetter(dbConnection).GetByPrimaryKey(id);
					// A missing row reports the root location id and returns null.
					patchLocationId = existingLocation?.Location?.Id ?? EventLog.ROOT_LOCATION_ID;
					// A move to a new parent adds a check: VerifyPermissions receives the
					// requester's employee id stored by TokenAuthorizer, the type's
					// change-home-location execute permission and the new parent id.
					if(applyRelationships(existingLocation, out int newParentId))
					{
						var requesterId = (int)Request.Properties[TokenAuthorizer.TOKEN_EMPLOYEE_ID];
						ApiControllerHelper.VerifyPermissions(dbConnection, requesterId, existingLocation.Location.LocationType.GetChangeHomeLocationExecutePermission(), newParentId);
					}
					return existingLocation;
				},
				(LocationWithRelationshipInfo update, int locationId, int requesterId) =>
				{
					ApiValidatePostPatchOrDelete(update, "patch");
					// The update carries the location together with its ParentId, which may have
					// changed.
					var updater = new LocationServiceUpdater(new WcfLocationUpdate { Location = update.Location, ParentId = update.ParentId}, SystemService.mMediator.UserDefinedFieldCache);
					SystemService.mMediator.ExecuteUpdater(updater, requesterId);
					return new ApiLocation(update);
				});
		}

		/// <summary>
		/// Lookup used by the single-item Get. It returns null for an unknown id but still reports
		/// that id as the location id.
		/// </summary>
		public static ApiLocation GetItem(DbConnection dbConnection, int id, out int locationId)
		{
			locationId = id;
			var loc = new LocationWithRelationshipInfoGetter(dbConnection).GetByPrimaryKey(id);
			if (loc != null)
			{
				return new ApiLocation(loc);
			}
			return null;
		}
		
		public static string GetDocumentation()
		{
			return ApiLocation.GetDocumentation();
		}
	}

	[TokenAuthorizer]
	public class LocationTemplateController : ApiController
	{
		/// <summary>
		/// Has no Route attribute, so this action is reached only through conventional routing. The
		/// helper receives a null permission.
		/// </summary>
		[HttpGet]
		public HttpResponseMessage Get(int id)
		{
			return ApiControllerHelper.GetHelper<ApiLocationTemplate>(Request, null, (DbConnection dbConnection, out int locationId) =>
			{
				return GetItem(dbConnection, id, out locationId);
			}, null);
		}
		public static ApiLocationTemplate GetItem(DbConnection dbConnection, int id, out int locationId)
		{
			// Templates report -1 as their location id, unlike locations, which report their own
			// id.
			locationId = -1;
			var template = new Database.Update.LocationTemplateDb(dbConnection, true).GetById(id);
			if (template != null)
			{
				return new ApiLocationTemplate(template);
			}
			return null;
		}
		public static string GetDocumentation()
		{
			// Joins the template-specific and generic template documentation, separated by an HTML
			// horizontal rule.
			return ApiLocationTemplate.GetDocumentation()
				+ "<hr>" + ApiTemplateGeneric.GetDocumentation();
		}
	}

	[TokenAuthorizer]
	public class LocationTypesController : ApiController
	{
		[HttpGet]
		[Route("api/locationtypes")]
		public HttpResponseMessage Get(int offset = 0, int limit = 50)
		{
			// Location types are custom texts paged by GetEnumHelper, and each one is wrapped in
			// an ApiLocationType.
			return ApiControllerHelper.GetEnumHelper(Request, offset, limit, (WcfCustomText ct) => { return new ApiLocationType(ct); });
		}

		[HttpGet]
		[Route("api/locationtypes/{id}")]
		public HttpResponseMessage Get(int id)
		{
			return ApiControllerHelper.GetEnumHelper(Request, id, (WcfCustomText ct) => { return new ApiLocationType(ct); });
		}

		public static string GetDocumentation()
		{
			return ApiLocationType.GetDocumentation();
		}
	}

	[TokenAuthorizer]
	public class LogActionsController : ApiController
	{
		[HttpGet]
		[Route("api/logactions")]
		public HttpResponseMessage Get(int offset = 0, int limit = 50)
		{
			// Log actions follow the same pattern as location types, with each custom text wrapped
			// in an ApiLogAction.
			return ApiControllerHelper.GetEnumHelper(Request, offset, limit, (WcfCustomText ct) => { return new ApiLogAction(ct); });
		}

		[HttpGet]
		[Route("api/logactions/{id}")]
		public HttpResponseMessage Get(int id)
		{
			return ApiControllerHelper.GetEnumHelper(Request, id, (WcfCustomText ct) => { return new ApiLogAction(ct); });
		}

		public static string GetDocumentation()
		{
			return ApiLogAction.GetDocumentation();
		}
	}

	[TokenAuthorizer]
	public class MaintenanceTypesController : ApiController
	{
		[HttpGet]
		[Route("api/maintenancetypes")]
		public HttpResponseMessage Get(int offset = 0, int limit = 50)
		{
			// Maintenance types pass a null permission and give no location id or includes to the
			// helper.
			return ApiControllerHelper.GetHelper<ApiMaintenanceType>(Request, offset, limit, null, 
				(DbConnection dbConnection, int off, int lim, out int count) =>
				{
					return new WcfMaintenanceTypeGetter(dbConnection).GetAll(off, lim, out count).Select(
						(WcfMaintenanceType e) =>
						{
							return new ApiMaintenanceType(e); 
						}).ToList();
				});
		}

		[HttpGet]
		[Route("api/maintenancetypes/{id}")]
		public HttpResponseMessage Get(int id)
		{
			return ApiControllerHelper.GetHelper<ApiMaintenanceType>(Request, null, (DbConnection dbConnection, out int locationId)=>
			{
				return GetItem(dbConnection, id, out locationId);
			});
		}
		public static ApiMaintenanceType GetItem(DbConnection dbConnection, int id, out int locationId)
		{
			// Maintenance types report -1 as their location id, whereas master maintenances report
			// the root location id.
			locationId = -1;

			var master = new WcfMaintenanceTypeGetter(dbConnection).GetByPrimaryKey(id);
			if (master != null)
			{
				return new ApiMaintenanceType(master);
			}
			return null;
		}
		public static string GetDocumentation()
		{
			return ApiMaintenanceType.GetDocumentation();
		}
	}

	[TokenAuthorizer]
	public class MasterMaintenanceController : ApiController
	{
		[HttpGet]
		[Route("api/mastermaintenances")]
		public HttpResponseMessage Get(int offset = 0, int limit=50, string includes=null)
		{
			// The list passes the root location by named argument, the same id that GetItem below
			// reports for single items.
			return ApiControllerHelper.GetHelper<ApiMasterMaintenance>(Request, offset, limit, null, (DbConnection dbConnection, int off, int lim, out int count)=>
			{
				return new MasterMaintenanceWithRelationshipInfoGetter(dbConnection).GetAll(off, lim, out count).Select(
					(MasterMaintenanceWithRelationshipInfo e) =>
					{
						return new ApiMasterMaintenance(e);
					}).ToList();
			}, locationId: EventLog.ROOT_LOCATION_ID, includes);
		}
		
		[HttpGet]
		[Route("api/mastermaintenances/{id}")]
		public HttpResponseMessage Get(int id, string includes=null)
		{
			return ApiControllerHelper.GetHelper<ApiMasterMaintenance>(Request, null, (DbConnection dbConnection, out int locationId) =>
			{
				return GetItem(dbConnection, id, out locationId);
			}, includes);
		}
		public static ApiMasterMaintenance GetItem(DbConnection dbConnection, int id, out int locationId)
		{
			locationId = EventLog.ROOT_LOCATION_ID;

			var master = new MasterMaintenanceWithRelationshipInfoGetter(dbConnection).GetByPrimaryKey(id);
			if (master != null)
			{
				return new ApiMasterMaintenance(master);
			}
			return null;
		}
		public static string GetDocumentation()
		{
			return ApiMasterMaintenance.GetDocumentation();
		}
	}
}
