/*
 * Holds SQL fragments and builders that other queries embed. Each builder fills in table, column
 * or permission names through string interpolation. The per-employee fragments expect a
 * @viewingEmployeeId parameter to be bound on the command that uses them.
 */
using ToolControlSystem.Enums;

namespace Database.Update
{
    public static class QueryStrings
    {

        /// <summary>
        /// Lists the (LocationId, TargetProfileId) pairs for profiles the viewing employee holds,
        /// directly or through groups, at any location or its ancestors. The text is left open: it
        /// refers to pg and does not close its outer parenthesis, so text appended after it must
        /// supply those parts.
        /// </summary>
        public const string HeldProfilesSubQuery = @"
(SELECT DISTINCT
   Descendant AS LocationId
  ,pg.TargetProfileId
  FROM
  (  SELECT
       tree.Descendant
      ,P.Id
     FROM LocationsClosure tree
       INNER JOIN Employees_Locations_Profiles elp ON elp.LocationId = tree.Ancestor
       INNER JOIN Profiles P ON elp.ProfileId = P.ID
      WHERE elp.EmployeeId = @viewingEmployeeId
     UNION
     SELECT
       tree.Descendant
      ,P.Id
     FROM LocationsClosure tree
       INNER JOIN Groups_Locations_Profiles glp ON tree.Ancestor = glp.LocationId
       INNER JOIN Employees_Groups eg ON eg.GroupId = glp.GroupId
       INNER JOIN Profiles p ON p.ID = glp.ProfileId
     WHERE eg.EmployeeId = @viewingEmployeeId)";



        /// <summary>
        /// For each location, returns 1 in IsVisible when any profile the employee holds there or
        /// at an ancestor has the permission column set, and 0 otherwise. The +0 turns a bit column
        /// into an int so MAX accepts it. The outer MAX combines the direct and the group routes.
        /// </summary>
        public static string PermissionSubQuery(Permissions permission) {

            return $@"
(SELECT
   Descendant
  ,MAX(perm) AS IsVisible
FROM(
  SELECT
     tree.Descendant
    ,COALESCE(Max(P.{permission}+0), 0) AS perm
  FROM LocationsClosure tree
    INNER JOIN Employees_Locations_Profiles elp ON elp.LocationId = tree.Ancestor
    INNER JOIN Profiles P ON elp.ProfileId = P.ID
  WHERE elp.EmployeeId = @viewingEmployeeId
  GROUP BY tree.Descendant
  UNION
  SELECT
     tree.Descendant
    ,COALESCE(Max(P.{permission}+0), 0) AS perm
  FROM LocationsClosure tree
    INNER JOIN Groups_Locations_Profiles glp ON tree.Ancestor = glp.LocationId
    INNER JOIN Employees_Groups eg ON eg.GroupId = glp.GroupId
    INNER JOIN Profiles p ON p.ID = glp.ProfileId
  WHERE eg.EmployeeId = @viewingEmployeeId
  GROUP BY tree.Descendant
) q GROUP BY Descendant)";
        }

        /// <summary>
        /// Builds a query for the lowest unused id. When id 1 is free, or the table is empty and
        /// MIN is null, it yields 1. Otherwise it yields one past the first id whose successor is
        /// missing, for example 4 for ids 1, 2, 3, 5, among ids below 99998.
        /// </summary>
        public static string NextAvailableLocalizedIDQuery(string tableName, string idColumnName) {

            return $@"
SELECT
    CASE(SELECT MIN({idColumnName}) FROM {tableName} WHERE {idColumnName} = 1)
        WHEN 1 THEN
        (
            SELECT MIN(curr.{idColumnName}) + 1
                from {tableName} as curr
            LEFT JOIN {tableName} as next on curr.{idColumnName} + 1 = next.{idColumnName}
                where curr.{idColumnName} < {99998} AND next.{idColumnName} is null
            )
        ELSE 1
    END";
        }


    }
}
