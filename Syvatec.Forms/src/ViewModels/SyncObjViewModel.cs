/*
 * Wraps one SyncObj record for data binding: it copies the record's name, add-in, status, mode,
 * priority, counter and sync date when constructed, and derives status flags and a relative age
 * text from them. RowCount, ErrorMessage and HasErrorMessage are not cached. Every read opens a
 * Realm through Syvatec.RealmDB and queries by ClassName. Refresh reloads Status, LastSyncDate and
 * Counter on the main thread, then raises change events for the derived properties so bound views
 * recompute them. Progress and SwipeColor are set from outside and raise their own notifications.
 */
using P42.Utils;
using Realms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;
using Syvatec.Forms.Models;
using System.ComponentModel;

namespace Syvatec.Forms.ViewModels
{
	public class SyncObjViewModel
		: INotifyPropertyChanged
	{
		private float _progress;
		private Color swipeColor;

		public SyncObjViewModel(SyncObj syncObj)
		{
			ClassName = syncObj.Name;
			AddIn = syncObj.AddIn;
			Status = syncObj.Status;
			Mode = syncObj.Mode;
			Priority = syncObj.Priority;
			Counter = syncObj.Counter;
			// LastUpdate is formatted only here, from the short date pattern plus 24-hour time, or
			// set to the never-updated text when the date is DateTimeOffset.MinValue; Refresh does
			// not recompute it.
			LastUpdate = syncObj.LastSyncDate == DateTimeOffset.MinValue ? Resources.AppResources.NeverUpdated : syncObj.LastSyncDate.ToString(Syvatec.ShortDatePattern + " HH:mm");
			LastSyncDate = syncObj.LastSyncDate;
		}


		public long Counter
		{ get; private set; }

		public int Priority
		{ get; private set; }

		public DateTimeOffset LastSyncDate
		{ get; private set; }

		public string ClassName
		{ get; private set; }

		public string AddIn
		{ get; private set; }

		public SyncStatusEnum Status
		{ get; private set; }

		public SyncTypeEnum Mode
		{ get; private set; }

		public string LastUpdate
		{ get; private set; }

		/// <summary>
		/// Counts every object of the Realm class named by ClassName through the dynamic API and
		/// formats the count with group separators, so 12345 becomes "12,345" in a culture that
		/// groups with commas.
		/// </summary>
		public string RowCount
			=> Syvatec.RealmDB((Realm realm) => realm.DynamicApi.All(ClassName).Count().ToString("#,##0"));

		/// <summary>
		/// Finds the SyncObj whose key is ClassName and returns its package's error text, or null
		/// when it has no package.
		/// </summary>
		public string ErrorMessage
			=> Syvatec.RealmDB((Realm realm) => realm.Find<SyncObj>(ClassName).Package?.ErrorMessage);

		public bool HasErrorMessage
			=> !String.IsNullOrEmpty(Syvatec.RealmDB((Realm realm) => realm.Find<SyncObj>(ClassName).Package?.ErrorMessage));
		

		public void Refresh()
		{
			// The record is read and the events are raised inside the main-thread callback. The
			// Status, LastSyncDate and Counter setters do not notify, so the explicit
			// OnPropertyChanged calls below are what make bound views re-read the derived values.
			Syvatec.InvokeOnMainThread(() =>
			{
				Syvatec.RealmDB((Realm realm) =>
				{
					var sf = realm.Find<SyncObj>(ClassName);
					Status = sf.Status;
					LastSyncDate = sf.LastSyncDate;
					Counter = sf.Counter;
				});

				OnPropertyChanged("Updated");
				OnPropertyChanged("IsOffline");
				OnPropertyChanged("IsNotOffline");
				OnPropertyChanged("IsUpdating");
				OnPropertyChanged("IsWaiting");
				OnPropertyChanged("Progress");
				OnPropertyChanged("ProgressPerc");
				OnPropertyChanged("WithError");
				OnPropertyChanged("WithUpdateWarning");
				OnPropertyChanged("ErrorMessage");
				OnPropertyChanged("IsOneWay");
				OnPropertyChanged("IsOneWayToServer");
				OnPropertyChanged("IsTwoWay");
			});
		}

		public bool IsOffline
			=> Status == SyncStatusEnum.None || Status == SyncStatusEnum.Updated || Status == SyncStatusEnum.WithError || Status == SyncStatusEnum.UpdateWarning;

		public bool IsNotOffline
		   => !IsOffline;

		public bool IsUpdating
			=> Status == SyncStatusEnum.Updating;

		public bool IsWaiting
			=> Status == SyncStatusEnum.Waiting;

		public bool WithError
			=> Status == SyncStatusEnum.WithError;

		public bool WithUpdateWarning
			=> Status == SyncStatusEnum.UpdateWarning;

		/// <summary>
		/// Each mode flag is true only while the numeric Status value is below 2 and Mode matches,
		/// so at most one of the three is true at a time.
		/// </summary>
		public bool IsOneWay
			=> (int)Status < 2 && Mode == SyncTypeEnum.OneWay;

		public bool IsOneWayToServer
			=> (int)Status < 2 && Mode == SyncTypeEnum.OneWayToServer;

		public bool IsTwoWay
			=> (int)Status < 2 && Mode == SyncTypeEnum.TwoWay;

		public float Progress
		{
			get => _progress;
			set
			{
				// ProgressPerc is raised even when SetProperty found the value unchanged.
				SetProperty(ref _progress, value);
				OnPropertyChanged("ProgressPerc");
			}
		}

		/// <summary>
		/// The percent format scales by 100 and rounds, so 0.456 gives "46%".
		/// </summary>
		public string ProgressPerc
			=> _progress.ToString("0%");

		public string Updated
		{
			get
			{
				if (LastSyncDate == DateTimeOffset.MinValue)
					return Resources.AppResources.NeverUpdated;
				// The elapsed time is reported in the largest nonzero unit, checked from weeks
				// down to minutes. For example, 10 days gives weeks = 1 and the singular week
				// text, 20 days gives 2 weeks, and 3 h 20 m gives 3 hours.
				var t = DateTimeOffset.Now.Subtract(LastSyncDate.ToLocalTime());

				var weeks = (int)System.Math.Truncate((double)t.Days / 7);
				if (weeks > 1)
					return string.Format(Resources.AppResources.Updated_WeeksAgo, weeks);

				if (weeks == 1)
					return string.Format(Resources.AppResources.Updated_WeekAgo, weeks);

				var days = t.Days;
				if (days > 1)
					return string.Format(Resources.AppResources.Updated_DaysAgo, days);

				if (days == 1)
					return string.Format(Resources.AppResources.Updated_DayAgo, days);

				var hours = t.Hours;
				if (hours > 1)
					return string.Format(Resources.AppResources.Updated_HoursAgo, hours);

				if (hours == 1)
					return string.Format(Resources.AppResources.Updated_HourAgo, hours);

				var mins = t.Minutes;
				// Zero minutes uses the plural text, so a sync less than a minute ago reads as 0
				// minutes.
				if (mins > 1 || mins == 0)
					return string.Format(Resources.AppResources.Updated_MinsAgo, mins);

				return string.Format(Resources.AppResources.Updated_MinAgo, mins);

			}
		}
		public Color SwipeColor
		{
			get => swipeColor;
			set { SetProperty(ref swipeColor, value); }
		}

		#region INotifyPropertyChanged
		/// <summary>
		/// Assigns the value and raises PropertyChanged only when it differs under the default
		/// equality comparer. onChanged runs before the event, and the return value tells the
		/// caller whether anything changed.
		/// </summary>
		protected bool SetProperty<T>(ref T backingStore, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "", Action onChanged = null)
		{
			if (EqualityComparer<T>.Default.Equals(backingStore, value))
				return false;

			backingStore = value;
			onChanged?.Invoke();
			OnPropertyChanged(propertyName);
			return true;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
		{
			var changed = PropertyChanged;
			if (changed == null)
				return;

			changed.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion
	}
}
