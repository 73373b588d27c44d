/*
 * Makes sure every default status type exists, and for existing protected ones reapplies the
 * defaults while keeping certain stored settings. A missing default is added. On a non-service
 * database it first gets new text ids; on a service database a pending update is queued for active
 * devices. An existing protected default is written through UpdateSpecial with the stored text
 * ids, background, andon light and suppression settings. It also keeps the stored behavior unless
 * that behavior is Hidden. Existing defaults that are not protected are left untouched.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Text;
using Database.Constants;
using Database.Getters;
using Database.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace Database.TableFillers
{
    public static class StatusTypesTableFiller
    {
        public static void CreateDefaultStatusTypes(DbConnection dbConnection, bool isServiceDb, StringBuilder logs = null)
        {
            var statusTypeDb = new StatusTypeDb(dbConnection, isServiceDb);
            // New text ids start after the highest custom text id; with a maximum of 40, the first
            // added status gets 41 and 42, and the next gets 43 and 44.
            var nextAvailableTextId = new WcfCustomTextGetter(dbConnection, null, null).GetMaxId() + 1;
            var existingStatuses = new WcfStatusTypeGetter(dbConnection, null, null).GetAll();
            var defaultStatuses = StatusTypeDefaults.GetDefaults();
            foreach (var defaultStatus in defaultStatuses)
            {
                // Defaults are matched to stored statuses by Id alone.
                if (existingStatuses.Count == 0 || existingStatuses.All(st => st.Id != defaultStatus.Id))
                {
                    if (!isServiceDb)
                    {
                        defaultStatus.NameText.Id = nextAvailableTextId++;
                        defaultStatus.AbbrevText.Id = nextAvailableTextId++;
                    }

                    logs?.AppendLine("Adding: " + defaultStatus.LogInfo());
                    statusTypeDb.Add(defaultStatus);
                    if (isServiceDb)
                    {
                        new PendingUpdateDb(dbConnection).UpdateForActiveDevices(new WcfPendingUpdate(PendingUpdateTypes.STATUSTYPE, defaultStatus.Id, DateTime.UtcNow));
                    }
                }
                else if (defaultStatus.Protected)
                {
                    var existing = existingStatuses.First(st => st.Id == defaultStatus.Id);

                    // Reusing the stored text ids keeps the update pointed at the existing text
                    // rows.
                    defaultStatus.NameText.Id = existing.NameText.Id;
                    defaultStatus.AbbrevText.Id = existing.AbbrevText.Id;

                    defaultStatus.Background = existing.Background;
                    defaultStatus.AndonLightBehavior = existing.AndonLightBehavior;
                    defaultStatus.SuppressCustomBehavior = existing.SuppressCustomBehavior;

                    // A stored Hidden behavior is replaced by the default's behavior; any other
                    // stored behavior is kept.
                    if (existing.Behavior != StatusTypeBehaviors.Hidden)
                    {
                        defaultStatus.Behavior = existing.Behavior;
                    }

                    statusTypeDb.UpdateSpecial(defaultStatus, existing);
                }
            }
        }
    }

}
