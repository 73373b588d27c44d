/*
 * Wraps a screen object as a selectable, showable menu entry with a command, background, grouping
 * and tooltip. The Id and display names are read through to the wrapped object. Two constructors
 * accept plain actions and turn them into commands through the display info's command factory. One
 * of them builds the screen object from a bare string and takes the background as a Color.
 */
using Common;
using System;
using System.Drawing;
using System.Windows.Input;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Enums;

namespace GuiShared.ViewModels
{
    /// <summary>
    /// some type of simple displayable class - listbox for instance.
    /// </summary>
    public class ScreenObjectSelectorDisplay : NotifyPropertyChangedBase, IScreenObject, IMenuButtonProvider
    {

        private bool mIsVisible = false;
        public int Id
        {
            get
            {
                return ScreenObject.Id;
            }
        }

        public string DisplayName => ScreenObject.DisplayName;
        /// <summary>
        /// The short name is the same as the full display name.
        /// </summary>
        public string ShortDisplayName => DisplayName;

        public string Grouping { get; }
        public string ToolTip { get; }

        public IScreenObject ScreenObject { get; }
        public ICommand SelectCommand { get; }
        public bool IsVisible
        {
            get { return mIsVisible; }
            set
            {
                // Raises the change notification only when the value actually changes.
                if (value != mIsVisible)
                {
                    mIsVisible = value;
                    OnPropertyChanged(nameof(IsVisible));
                }
            }
        }

        public string Background{ get; }

        public ScreenObjectSelectorDisplay(IScreenObject screenObject, ICommand selectCommand, string background = null, bool isVisible = true, string grouping = null, string toolTip = null)
        {
            ScreenObject = screenObject;
            SelectCommand = selectCommand;
            Background = background;
            IsVisible = isVisible;
            Grouping = grouping;
            ToolTip = toolTip;
        }

        public ScreenObjectSelectorDisplay(IScreenObject screenObject, Action<IScreenObject> selectAction, IDisplayManagerBase info, string background = null, bool isVisible = true, string grouping = null, string toolTip = null) : this(screenObject, ConvertActionToCommand(selectAction,info), background, isVisible, grouping, toolTip)
        {

        }

        public ScreenObjectSelectorDisplay(string selectorString, Action selectAction, IDisplayManagerBase info, Color? background = null, bool isVisible = true, string grouping = null, string toolTip = null) : this(ConvertSelectorStringToScreenObject(selectorString), ConvertActionToCommand(selectAction, info), null, isVisible, grouping, toolTip)
        {
            if(background != null)
            {
                // Formats the color as #RRGGBB hex and drops alpha; for example, R=255, G=128, B=0
                // gives "#FF8000". The chained constructor has already set Background to null.
                Background = "#" + background.Value.R.ToString("X2") + background.Value.G.ToString("X2") + background.Value.B.ToString("X2");
            }          
           
        }

  


        /// <summary>
        /// Nothing special about behavior - this is just a common method we use to convert lambas into commands.
        /// </summary>
        private static ICommand ConvertActionToCommand(Action<IScreenObject> theAction, IDisplayManagerBase info)
        {
            // The command parameter is cast to IScreenObject, and canExecute is false when no
            // action was given.
            return info.CommandFactory.Create(x => theAction((IScreenObject)x), ConditionLocations.ScreenObjectSelectorDisplay_ConvertActionToCommand, HandlerType.DisplayOverlay_Background, canExecute : theAction != null);
        }

        private static ICommand ConvertActionToCommand(Action theAction, IDisplayManagerBase info)
        {
            // The plain action ignores the command parameter, and a null action stays null so the
            // command cannot execute.
            return ConvertActionToCommand(theAction != null ? new Action<IScreenObject>((_) => theAction()) : null, info);
        }

        private static NameId ConvertSelectorStringToScreenObject(string selectorString)
        {
            // The string becomes the display name, with an Id of -1.
            return new NameId(-1, selectorString);
        }
    }
}
