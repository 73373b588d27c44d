/*
 * Lists four notification log entry kinds: email or text, each added or deleted.
 */
namespace Database.ChangeLogging
{
	internal enum NotificationLogTypes
	{
		EmailAdded,
		EmailDeleted,
		TextAdded,
		TextDeleted
	}
}
