using System;
using Common;

namespace Service_Config.UserControls
{
    /// <summary>
    /// One entry in the screen list. Its details view model is built on first access.
    /// </summary>
    public class ServiceConfigItem :  NotifyPropertyChangedBase, ToolControlSystem.Interfaces.IScreenObject
    {
        private IServiceConfigDetailsVM mDetailsControlVM;
        private Func< IServiceConfigDetailsVM> mConstructor;
        /// <summary>
        /// Every item returns the same Id of -2.
        /// </summary>
        public int Id => -2; //Doesn't matter as we don't support copyflats, but we do need to be unique since it inherits from IScreenObject

        public ServiceConfigItem(string name, Func<IServiceConfigDetailsVM> detailsVM)
        {
            DisplayName = name;
            mConstructor =  detailsVM;
        }

        public string DisplayName { get; }
        public IServiceConfigDetailsVM DetailsControlVM 
        {
            get
            {
                // Created once and cached. Later reads return the same instance.
                if (mDetailsControlVM == null)
                {
                    mDetailsControlVM = mConstructor();
                }
                return mDetailsControlVM;
            }
        }

        /// <summary>
        /// A screen counts as active once its view model has been created.
        /// </summary>
        public bool IsActive => mDetailsControlVM != null;
    }
}
