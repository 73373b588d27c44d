/*
 * Base class for menus that run diagnostic tests and list their monitors in TestItems.
 * ProcessActive and Successful drive the command predicates: test and cancel commands are enabled
 * only while no process is active, and finish is enabled only when idle and successful. Setting
 * ProcessActive makes the command factory re-evaluate the commands, so subclasses set it around
 * each test.
 */
using System;
using Common;
using System.Windows.Input;
using ToolControlSystem;
using ToolControlSystem.Enums;
using GuiShared.Diagnostics;

namespace GuiShared.ViewModels
{

	public abstract class AbstractDiagnosticsVM : AbstractMenuVM
	{
		protected readonly string mSystemIdentifier;
		bool mProcessActive = false;
		private bool mSuccessful = false;

		protected AbstractDiagnosticsVM(string title, IDisplayManagerBase info, string systemIdentifierOverride = null, bool enableSettingsCommand = false) : base(info, title, enableSettingsCommand)
		{
			mSystemIdentifier = systemIdentifierOverride;

			TestItems = info.ObservableCollectionFactory.Create<DiagnosticTestMonitor>();
		}

		#region Properties

		public string TestInfo { get; private set; }

		protected void UpdateTestInfo()
		{
			// The setter is private and does not notify, so the change is raised by hand here.
			TestInfo = Info.IdAndTimeStamp(true, mSystemIdentifier);
			OnPropertyChanged(nameof(TestInfo));
		}

		#region Commands

		protected ICommand ConstructTestCommand(Action test, ConditionLocations location, bool writeToLog = true)
		{
			// The action can run only while ProcessActive is false, and writeToLog is passed to
			// the factory.
			return Info.CommandFactory.Create(x => test?.Invoke(), this, x => x.ProcessActive, x => !x, location, HandlerType.DisplayOverlay_Background, writeToLog);
		}

		protected override ICommand CancelCommandCreate(ConditionLocations defaultLocation, bool defaultWriteToFile, Action defaultExecute, bool defaultCanExecute)
		{
			return ConstructTestCommand(defaultExecute, defaultLocation, defaultWriteToFile);
		}

		protected override ICommand FinishCommandCreate(ConditionLocations defaultLocation, bool defaultWriteToFile, Action defaultExecute, bool defaultCanExecute)
		{
			// The combiner !x & y enables finish only when no process is active and Successful is
			// true.
			return Info.CommandFactory.Create(x => defaultExecute?.Invoke(), this, x => x.ProcessActive, x => x.Successful, (x, y) => !x & y, defaultLocation, HandlerType.DisplayOverlay_Background, defaultWriteToFile);
		}

		#endregion

		public bool ProcessActive
		{
			get
			{
				return mProcessActive;
			}
			set
			{
				mProcessActive = value;
				OnPropertyChanged(nameof(ProcessActive));
				Info.CommandFactory.RefreshCommandCanExecute();
			}
		}

		public bool Successful
		{
			get => mSuccessful;
			protected set
			{
				mSuccessful = value;
				OnPropertyChanged(nameof(Successful));
			}
		}

		#endregion

		public ObservableCollectionRangeBase<DiagnosticTestMonitor> TestItems { get; }

		protected void AddTestItem(DiagnosticTestMonitor testItem)
		{
			// A null monitor is ignored and not added to the list.
			if (testItem == null)
				return;

			TestItems.Add(testItem, false);
		}

		protected void ClearTestItems()
		{
			TestItems.Clear();
		}
	}
}
