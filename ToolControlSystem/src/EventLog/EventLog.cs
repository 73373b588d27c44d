namespace ToolControlSystem.EventLog
{
    /// <summary>
    /// Values and Data text formats shared by the event log builders and the event log queries.
    /// </summary>
    public static class EventLog
    {
        /// <summary>
        /// Id of the root of the location tree, the first location of every database.
        /// </summary>
        public const int ROOT_LOCATION_ID = 1;

        /// <summary>
        /// Written in place of a value that is not set.
        /// </summary>
        public const string EMPTY_SYMBOL = "<Empty>";

        /// <summary>
        /// Written between an old value and its new value.
        /// </summary>
        public const string CHANGE_SYMBOL = " -> ";

        /// <summary>
        /// "old -> new"; a null value is shown as the empty symbol.
        /// </summary>
        public static string FormatDataFieldForChange(string valueWas, string valueIs)
            => (valueWas ?? EMPTY_SYMBOL) + CHANGE_SYMBOL + (valueIs ?? EMPTY_SYMBOL);

        /// <summary>
        /// "label: old -> new".
        /// </summary>
        public static string FormatDataFieldForChangeWithLabel(string label, string valueWas, string valueIs)
            => $"{label}: {FormatDataFieldForChange(valueWas, valueIs)}";

        /// <summary>
        /// "label = name".
        /// </summary>
        public static string FormatDataFieldForNameWithLabel(string label, string name)
            => $"{label} = {name ?? EMPTY_SYMBOL}";
    }
}
