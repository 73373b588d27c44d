/*
 * Declares an empty view model base class with no members.
 */
namespace KeylessEntry.ViewModels;

public class ViewModelBase 
{
}
