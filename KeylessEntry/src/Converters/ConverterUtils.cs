namespace KeylessEntry.Converters
{
    public static class ConverterUtils
    {
        /// <summary>
        /// True only for AvaloniaProperty.UnsetValue; null must be checked by the caller.
        /// </summary>
        public static bool ValueHasBadBinding(object value)
        {
            // A binding with a path that returns 
            // an error will be passed to the converter as UnsetValue
            if (value == Avalonia.AvaloniaProperty.UnsetValue)
            {
                return true;
            }
            return false;
        }
    }
}
