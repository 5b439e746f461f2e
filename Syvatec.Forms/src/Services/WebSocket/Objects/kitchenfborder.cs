/*
 * Holds a kitchen order update: an operation string with an array of order lines. Each line
 * carries order, product, waiter, table and start-time data, plus display values for a bound view.
 * The order line implements INotifyPropertyChanged, and reading its Timer both formats the elapsed
 * time and recolours BorderColor from the shared static Thresholds. A view that refreshes Timer
 * therefore also gets the colour change. JsonIgnore keeps those display properties out of JSON.
 * The order calls Dispose on its data array only on an explicit Dispose; each line just nulls its
 * own fields.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Syvatec.Forms.Helpers;
using Xamarin.Forms;

namespace Syvatec.Forms.Services.WebSocket.Objects
{
    public class kitchenfborder : IDisposable
    {
        public string operation { get; set; }
        public kitchenfborder_data[] data { get; set; }

        #region Disposeable pattern
        private bool disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    data?.Dispose();
                }
                operation = null;
                data = null;
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~kitchenfborder()
        {
            Dispose(false);
        }
        #endregion
    }

    public class kitchenfborder_data : IDisposable, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the name when this is called from a property; BorderColor and
        /// WaiterIcon pass it explicitly with nameof.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string propertyName = "") => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));


        public string id { get; set; }
        public string ordernumber { get; set; }
        public decimal quantityordered { get; set; }
        public string product_description { get; set; }
        public string remark { get; set; }
        public DateTime? kitchendatetime_startdate { get; set; }
        public string waiter_id { get; set; }
        public string waiter_description { get; set; }
        public string customer { get; set; }
        public string table { get; set; }
        public string aliasid { get; set; }

        /// <summary>
        /// Initial icon until WaiterIcon is assigned; Dispose does not reset it.
        /// </summary>
        private string waiterIcon = global::Syvatec.Forms.Resources.Alias.contact_support;


        /// <summary>
        /// A getter with side effects: each read assigns BorderColor and so raises PropertyChanged,
        /// even when the colour has not changed.
        /// </summary>
        [JsonIgnore]
        public string Timer
        {
            get
            {
                if (kitchendatetime_startdate.HasValue)
                {
                    var elapsed = DateTime.Now.Subtract(kitchendatetime_startdate.Value);
                    // Colouring happens only when Thresholds is non-null and holds at least one
                    // positive entry. Otherwise the Divider colour from the app resources is used.
                    if (Thresholds?.Any(i => i > 0) ?? false)
                    {
                        int thresholdIndex;
                        bool pastAllThresholds = true;
                        // Thresholds act as upper bounds in minutes, checked in order. With {5,
                        // 10, 15} and 7 minutes elapsed, 7 is not under 5 but is under 10, so
                        // index 1 gives orange; 3 minutes would give green.
                        for (thresholdIndex = 0; thresholdIndex < Thresholds.Length; thresholdIndex++)
                        {
                            if (elapsed.TotalMinutes < Thresholds[thresholdIndex])
                            {
                                pastAllThresholds = false;
                                switch (thresholdIndex)
                                {
                                    case 0:
                                        BorderColor = Color.Green;
                                        break;
                                    case 1:
                                        BorderColor = Color.Orange;
                                        break;
                                    case 2:
                                        BorderColor = Color.Red;
                                        break;
                                    default:
                                        BorderColor = Color.Fuchsia;
                                        break;
                                }
                                // Stops at the first bound the elapsed time is under, leaving
                                // pastAllThresholds false.
                                break;
                            }
                        }

                        // Past every threshold thresholdIndex equals Thresholds.Length, so with three
                        // thresholds the colour is fuchsia and with two it is red.
                        if (pastAllThresholds)
                        {
                            switch (thresholdIndex)
                            {
                                case 0:
                                    BorderColor = Color.Green;
                                    break;
                                case 1:
                                    BorderColor = Color.Orange;
                                    break;
                                case 2:
                                    BorderColor = Color.Red;
                                    break;
                                default:
                                    BorderColor = Color.Fuchsia;
                                    break;
                            }
                        }
                    }
                    else
                        BorderColor = (Color)Syvatec.App.Resources["Divider"];
                    // Minutes is the minute component, not the total: 75 minutes and 5 seconds
                    // shows 15:05. Seconds are padded to two digits.
                    return $"{elapsed.Minutes}:{elapsed.Seconds:00}";
                }
                // Without a start time, the colour resets to Divider and the text is N/D.
                BorderColor = (Color)Syvatec.App.Resources["Divider"];
                return "N/D";
            }
        }

        /// <summary>
        /// Quantities of one or less give null so the view can hide them: 2 gives "2", while 1 or
        /// 0.5 give null.
        /// </summary>
        [JsonIgnore]
        public string QuantityAsString => quantityordered > decimal.One ? quantityordered.ToString() : null;

        private Color borderColor;
        /// <summary>
        /// The setter raises PropertyChanged on every assignment, which Timer makes on each read.
        /// </summary>
        [JsonIgnore]
        public Color BorderColor { get => borderColor; set { borderColor = value; OnPropertyChanged(nameof(BorderColor)); } }

        /// <summary>
        /// Static, so one set of thresholds applies to every order line. It must be assigned before
        /// Timer is read for the border to get threshold colours.
        /// </summary>
        [JsonIgnore]
        public static int[] Thresholds { get; set; }
        #region Disposeable pattern
        private bool disposed = false;

        /// <summary>
        /// b is not read, so the finalizer and Dispose clear the same fields. quantityordered,
        /// BorderColor and the icon are kept, and no PropertyChanged is raised.
        /// </summary>
        protected virtual void Dispose(bool b)
        {
            if (!disposed)
            {
                id = null;
                ordernumber = null;
                product_description = null;
                remark = null;
                kitchendatetime_startdate = null;
                waiter_id = null;
                waiter_description = null;
                customer = null;
                table = null;
                aliasid = null;
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~kitchenfborder_data()
        {
            Dispose(false);
        }
        #endregion
        [JsonIgnore]
        public string WaiterIcon { get => waiterIcon; set { waiterIcon = value; OnPropertyChanged(nameof(WaiterIcon)); } }
    }
}
