using Common;
using Service_Config.UserControls;

namespace Service_Config.Database
{
    /// <summary>
    /// Base for database detail screens, giving a busy flag that the connect and create buttons
    /// share.
    /// </summary>
    public abstract class AbstractDatabaseVM : NotifyPropertyChangedBase, IServiceConfigDetailsVM
    {
        private bool mCommandIsRunning;
        public abstract bool IsChanged { get; set; }
        public IServiceConfigScreenManager Manager { get; }

        //object used to lock the CommandIsRunning property for connect and create buttons to be atomic
        private readonly object mSafeToRunLock = new object();

        protected AbstractDatabaseVM(IServiceConfigScreenManager manager)
        {
            Manager = manager;
        }

        public bool CommandIsRunning
        {
            get => mCommandIsRunning;
            set
            {
                mCommandIsRunning = value;
                OnPropertyChanged("CommandIsRunning");
            }
        }

        /// <summary>
        /// Thread safe way to set CommandIsRunning
        /// </summary>
        /// <returns>true if it is safe to run CommandIsRunning</returns>
        protected bool SafeToRunWrapper()
        {
            lock (mSafeToRunLock)
            {
                if (CommandIsRunning)
                    return false;

                CommandIsRunning = true;
                return true;
            }
        }

        public void PreferencesChanged(string propertyName)
        {
        }
    }
}
