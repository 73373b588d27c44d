/*
 * Every public helper runs its work through Execute, which takes the requester's employee id from
 * the request properties, opens one database connection for the call, and turns thrown exceptions
 * into JSON:API error answers. Permission checks go through VerifyPermissions, whose 403 exception
 * Execute returns as the response. The get helpers can add an "included" list, whose resources are
 * loaded through controllers' GetItem methods that are found by reflection and cached in
 * sItemGetters. Post, patch and delete take a getter that yields the item and its location, then a
 * callback given (item, locationId, requesterId).
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Web.Http;
using Common;
using Database;
using Database.Update;
using ToolControlService.Web_Service.Models;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.Web_Service
{
    /// <summary>
    /// Lists items: count is the total number of items, of which offset/limit are returned.
    /// </summary>
    public delegate List<T> ListGetter<T>(DbConnection dbConnection, int offset, int limit, out int count);

    /// <summary>
    /// Loads one item (null when there is none) and the location its permissions are checked at.
    /// </summary>
    public delegate T ItemGetter<T>(DbConnection dbConnection, out int locationId);

    /// <summary>
    /// The common course of the customer API actions: open the database, check the requesting
    /// employee's permission at the item's location, run the action and answer in JSON:API form
    /// ("data", "meta", "included", or "errors" with the HTTP status).
    /// </summary>
    public static class ApiControllerHelper
    {
        /// <summary>
        /// Upper bound on a page: a requested limit of 1000 becomes 500, and -3 becomes 0.
        /// </summary>
        public const int MAX_LIMIT = 500;

        /// <summary>
        /// Filled on the first call to ItemGetters and kept for the life of the process.
        /// </summary>
        private static Dictionary<string, MethodInfo> sItemGetters;

        /// <summary>
        /// The permission is checked at the given location, which defaults to the root location,
        /// before the list is read; a null permission skips the check.
        /// </summary>
        public static HttpResponseMessage GetHelper<T>(HttpRequestMessage request, int offset, int limit, Permissions? permission,
            ListGetter<T> getter, int locationId = ToolControlSystem.EventLog.EventLog.ROOT_LOCATION_ID, string includes = null)
        {
            return Execute(request, (dbConnection, requesterId) =>
            {
                if (permission.HasValue)
                {
                    VerifyPermissions(dbConnection, requesterId, permission.Value, locationId);
                }
                // The values are clamped in place so that meta reports what was actually used:
                // offset -5 becomes 0, limit 0 gives an empty page but still the full count.
                offset = Math.Max(0, offset);
                limit = Math.Max(0, Math.Min(MAX_LIMIT, limit));
                // count is the getter's total across all pages, not the size of this page.
                var items = getter(dbConnection, offset, limit, out int count);
                return request.CreateResponse(HttpStatusCode.OK, new
                {
                    data = items,
                    meta = new { count, offset, limit },
                    included = Included(dbConnection, requesterId, permission, items.Cast<object>(), includes)
                });
            });
        }

        /// <summary>
        /// The location comes from the loaded item, so the permission is checked only after
        /// loading, and a missing item answers 404 before any check is made.
        /// </summary>
        public static HttpResponseMessage GetHelper<T>(HttpRequestMessage request, Permissions? permission, ItemGetter<T> getter, string includes = null)
        {
            return Execute(request, (dbConnection, requesterId) =>
            {
                var item = getter(dbConnection, out int locationId);
                if (item == null)
                {
                    return NotFound(request);
                }
                if (permission.HasValue)
                {
                    VerifyPermissions(dbConnection, requesterId, permission.Value, locationId);
                }
                return request.CreateResponse(HttpStatusCode.OK, new
                {
                    data = item,
                    included = Included(dbConnection, requesterId, permission, new object[] { item }, includes)
                });
            });
        }

        /// <summary>
        /// The values come from TEnum through GetCustomTexts rather than from the database, and no
        /// permission is checked.
        /// </summary>
        public static HttpResponseMessage GetEnumHelper<TEnum>(HttpRequestMessage request, int offset, int limit,
            Func<WcfCustomText, AbstractApiEnumModel<TEnum>> create) where TEnum : struct, Enum
        {
            return Execute(request, (dbConnection, requesterId) =>
            {
                var texts = AbstractApiEnumModel<TEnum>.GetCustomTexts();
                offset = Math.Max(0, offset);
                limit = Math.Max(0, Math.Min(MAX_LIMIT, limit));
                return request.CreateResponse(HttpStatusCode.OK, new
                {
                    data = texts.Skip(offset).Take(limit).Select(create).ToList(),
                    meta = new { count = texts.Count, offset, limit }
                });
            });
        }

        /// <summary>
        /// id is the integer value of the enum member, because GetCustomTexts uses it as the text's
        /// Id.
        /// </summary>
        public static HttpResponseMessage GetEnumHelper<TEnum>(HttpRequestMessage request, int id,
            Func<WcfCustomText, AbstractApiEnumModel<TEnum>> create) where TEnum : struct, Enum
        {
            return Execute(request, (dbConnection, requesterId) =>
            {
                var text = AbstractApiEnumModel<TEnum>.GetCustomTexts().FirstOrDefault(t => t.Id == id);
                return text == null ? NotFound(request) : request.CreateResponse(HttpStatusCode.OK, new { data = create(text) });
            });
        }

        public static HttpResponseMessage DeleteHelper<TUpdate>(HttpRequestMessage request, Permissions permission,
            ItemGetter<TUpdate> getter, Func<TUpdate, int, int, object> sendItem)
        {
            // Wraps the single permission in a list so that the list-taking overload does the
            // work.
            return DeleteHelper(request, update => new List<Permissions> { permission }, getter, sendItem);
        }

        /// <summary>
        /// Each permission that the function returns for the loaded item is checked at that item's
        /// location, and every one of them must pass. A null result from sendItem answers 204 No
        /// Content; anything else is returned as data with 200.
        /// </summary>
        public static HttpResponseMessage DeleteHelper<TUpdate>(HttpRequestMessage request, Func<TUpdate, List<Permissions>> permissions,
            ItemGetter<TUpdate> getter, Func<TUpdate, int, int, object> sendItem)
        {
            return Execute(request, (dbConnection, requesterId) =>
            {
                var update = getter(dbConnection, out int locationId);
                if (update == null)
                {
                    return NotFound(request);
                }
                permissions(update).ForEach(p => VerifyPermissions(dbConnection, requesterId, p, locationId));
                var result = sendItem(update, locationId, requesterId);
                return result == null ? request.CreateResponse(HttpStatusCode.NoContent) : request.CreateResponse(HttpStatusCode.OK, new { data = result });
            });
        }

        public static HttpResponseMessage PostHelper<TUpdate, TApi>(ModelWrapper<TApi> item, HttpRequestMessage request, Permissions permission,
            ItemGetter<TUpdate> getter, Func<TUpdate, int, int, object> sendItem) where TApi : class
        {
            // Wraps the single permission in a list so that the list-taking overload does the
            // work.
            return PostHelper(item, request, update => new List<Permissions> { permission }, getter, sendItem);
        }

        /// <summary>
        /// Only the body's presence is tested here; the getter, not the body, produces the update
        /// object. The answer is 201 with whatever sendItem returns.
        /// </summary>
        public static HttpResponseMessage PostHelper<TUpdate, TApi>(ModelWrapper<TApi> item, HttpRequestMessage request, Func<TUpdate, List<Permissions>> permissions,
            ItemGetter<TUpdate> getter, Func<TUpdate, int, int, object> sendItem) where TApi : class
        {
            return Execute(request, (dbConnection, requesterId) =>
            {
                if (item?.Data == null)
                {
                    return Error(request, HttpStatusCode.BadRequest, "The request has no data");
                }
                var update = getter(dbConnection, out int locationId);
                permissions(update).ForEach(p => VerifyPermissions(dbConnection, requesterId, p, locationId));
                return request.CreateResponse(HttpStatusCode.Created, new { data = sendItem(update, locationId, requesterId) });
            });
        }

        public static HttpResponseMessage PatchHelper<TUpdate, TApi>(int resourceId, ModelWrapper<TApi> patchedItem, HttpRequestMessage request, Permissions permissions,
            ItemGetter<TUpdate> getter, Func<TUpdate, int, int, object> resultItem) where TApi : AbstractApiModel<TUpdate>
        {
            // Wraps the single permission in a list so that the list-taking overload does the
            // work.
            return PatchHelper(resourceId, patchedItem, request, update => new List<Permissions> { permissions }, getter, resultItem);
        }

        /// <summary>
        /// A resourceId of -1 skips the check that the body's id is the addressed one.
        /// </summary>
        public static HttpResponseMessage PatchHelper<TUpdate, TApi>(int resourceId, ModelWrapper<TApi> patchedItem, HttpRequestMessage request,
            Func<TUpdate, List<Permissions>> permissions, ItemGetter<TUpdate> getter, Func<TUpdate, int, int, object> resultItem) where TApi : AbstractApiModel<TUpdate>
        {
            // The checks run in this order: missing body 400, id mismatch 409, missing item 404,
            // permission 403. Only then are the body's values written onto the item.
            return Execute(request, (dbConnection, requesterId) =>
            {
                if (patchedItem?.Data == null)
                {
                    return Error(request, HttpStatusCode.BadRequest, "The request has no data");
                }
                // With resourceId 7, a body id of "8" gives 409, while a body with no id passes.
                if (resourceId != -1 && patchedItem.Data.Id != null && patchedItem.Data.Id != resourceId.ToString())
                {
                    return Error(request, HttpStatusCode.Conflict, $"The data's id is not {resourceId}");
                }
                var existing = getter(dbConnection, out int locationId);
                if (existing == null)
                {
                    return NotFound(request);
                }
                permissions(existing).ForEach(p => VerifyPermissions(dbConnection, requesterId, p, locationId));
                // ApplyTo throws ToolControlException for a field it cannot set, which Execute
                // turns into 400. It runs before resultItem so the callback receives the patched
                // item.
                patchedItem.Data.ApplyTo(existing);
                return request.CreateResponse(HttpStatusCode.OK, new { data = resultItem(existing, locationId, requesterId) });
            });
        }

        /// <summary>
        /// Throws a 403 answer when the employee lacks the permission at the location.
        /// Permissions.None asks for nothing.
        /// </summary>
        public static void VerifyPermissions(DbConnection dbConnection, int requesterId, Permissions permission, int locationId)
        {
            if (permission != Permissions.None && !new LocationTreeDb(dbConnection).PermissionCheck(requesterId, locationId, permission))
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }
        }

        /// <summary>
        /// All helpers share this wrapper, so every action gets a fresh, opened connection and one
        /// error format.
        /// </summary>
        private static HttpResponseMessage Execute(HttpRequestMessage request, Func<DbConnection, int, HttpResponseMessage> action)
        {
            try
            {
                // If the property is absent, the lookup throws and the general catch answers 500.
                int requesterId = (int)request.Properties[TokenAuthorizer.TOKEN_EMPLOYEE_ID];
                using (var dbConnection = DalFactory.GetDbConnection(SystemService.mMediator.DbConnectionString))
                {
                    dbConnection.Open();
                    // The response is built inside the using block, so the connection is disposed
                    // only after the action has finished.
                    return action(dbConnection, requesterId);
                }
            }
            catch (HttpResponseException e)
            {
                return e.Response;
            }
            catch (ToolControlValidationException e)
            {
                // Each validation error becomes "field type value details", and these are joined
                // with "; ". When the list is null, the exception message is used instead.
                return Error(request, HttpStatusCode.BadRequest, string.Join("; ", e.ValidationErrors?.Select(v => $"{v.Field} {v.Type} {v.ViolationValue} {v.Details}") ?? new[] { e.Message }));
            }
            catch (ToolControlException e)
            {
                // Logged as a warning and answered 400 with the exception's message.
                Log.Write(Log.Type.Warning, e.LogInfo());
                return Error(request, HttpStatusCode.BadRequest, e.Message);
            }
            catch (Exception e)
            {
                // Any other exception is logged in full and answered 500.
                Log.Write(e);
                return Error(request, HttpStatusCode.InternalServerError, e.Message);
            }
        }

        private static HttpResponseMessage NotFound(HttpRequestMessage request) => Error(request, HttpStatusCode.NotFound, "Not found");

        private static HttpResponseMessage Error(HttpRequestMessage request, HttpStatusCode status, string message)
        {
            // Gives a body such as {"errors":[{"status":"404","title":"Not found"}]}, with the
            // status written as a string.
            return request.CreateResponse(status, new { errors = new[] { new { status = ((int)status).ToString(), title = message } } });
        }

        /// <summary>
        /// The resources that the named relationships (comma-separated) of the items point to, read
        /// with the GetItem of the controller serving their type; those the requester may not see
        /// with the same permission are left out. Null when nothing is asked for.
        /// </summary>
        private static List<object> Included(DbConnection dbConnection, int requesterId, Permissions? permission, IEnumerable<object> items, string includes)
        {
            if (string.IsNullOrWhiteSpace(includes))
            {
                return null;
            }
            // "tool, employee" becomes ["tool", "employee"].
            var names = includes.Split(',').Select(n => n.Trim()).ToList();
            var included = new List<object>();
            // Distinct on (type, id) means a resource referenced by several items or relationships
            // is loaded once. Items that do not implement IApiModel contribute nothing.
            foreach (var (typeName, id) in items.OfType<IApiModel>().SelectMany(m => names.SelectMany(m.GetIncludeIds)).Distinct())
            {
                // A type that has no matching controller GetItem is silently skipped.
                if (!ItemGetters().TryGetValue(typeName, out var getItem))
                {
                    continue;
                }
                // The third slot receives the GetItem out parameter, the item's location, after
                // Invoke.
                var args = new object[] { dbConnection, id, null };
                var item = getItem.Invoke(null, args);
                int locationId = (int)args[2];
                try
                {
                    // A negative location or a null permission means no check. Resources that
                    // failed the check are dropped from the list and do not fail the response.
                    if (item != null && permission.HasValue && locationId >= 0)
                    {
                        VerifyPermissions(dbConnection, requesterId, permission.Value, locationId);
                    }
                }
                catch (HttpResponseException)
                {
                    continue;
                }
                if (item != null)
                {
                    included.Add(item);
                }
            }
            return included;
        }

        /// <summary>
        /// The controllers' static GetItem(DbConnection, int, out int) methods, by the typeName of
        /// the model they return.
        /// </summary>
        private static Dictionary<string, MethodInfo> ItemGetters()
        {
            // Keyed by the value of the public static typeName field on each GetItem return type;
            // when two controllers return the same type name, the first one found wins.
            return sItemGetters ?? (sItemGetters = typeof(ApiControllerHelper).Assembly.GetTypes()
                .Where(t => typeof(ApiController).IsAssignableFrom(t))
                .Select(t => t.GetMethod("GetItem", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(DbConnection), typeof(int), typeof(int).MakeByRefType() }, null))
                .Where(m => m?.ReturnType.GetField("typeName", BindingFlags.Public | BindingFlags.Static) != null)
                .GroupBy(m => (string)m.ReturnType.GetField("typeName", BindingFlags.Public | BindingFlags.Static).GetValue(null))
                .ToDictionary(g => g.Key, g => g.First()));
        }
    }
}
