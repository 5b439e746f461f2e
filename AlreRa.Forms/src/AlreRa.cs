using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Syvatec.Forms;
using Syvatec.Forms.ViewModels;
using Syvatec.Forms.Views;
using AlreRa.Forms.Models;
using AlreRa.Forms.Resources;
using AlreRa.Forms.Services;
using AlreRa.Forms.ViewModels;
using AlreRa.Forms.Views;
using Xamarin.Forms;

namespace AlreRa.Forms
{
	/// <summary>
	///	This module implements Core Customer module of CDC AddIn
	/// </summary>
	public static class AlreRa
	{
		private static bool isMainApplication = false;
		public static bool IsMainApplication
		{
			get => isMainApplication;
			set
			{
				isMainApplication = value;

				if (value)
				{
					Syvatec.Forms.Syvatec.DefaultHeaderImage = Forms9Patch.ImageSource.FromMultiResource("AlreRa.Forms.Resources.Images.Header");
					Syvatec.Forms.Models.UISetup.CONTAINERTYPE = 0;
					Syvatec.Forms.Models.UISetup.SPLASH_ISDARK = true;
					Syvatec.Forms.Models.UISetup.BACKGROUND_ISDARK = false;
					Syvatec.Forms.Models.UISetup.HEADER_ISDARK = false;
					Syvatec.Forms.Models.UISetup.PRIMARY = "#F0871E";
					Syvatec.Forms.Models.UISetup.PRIMARYVARIANT = "#B75900";
					Syvatec.Forms.Models.UISetup.ONPRIMARY = "#092230";
					Syvatec.Forms.Models.UISetup.SECONDARY = "#2DAAE2";
					Syvatec.Forms.Models.UISetup.SECONDARYVARIANT = "#2DAAE2";
					Syvatec.Forms.Models.UISetup.ONSECONDARY = "#FFFFFF";
					Syvatec.Forms.Models.UISetup.SURFACE = "#FFFFFF";
					Syvatec.Forms.Models.UISetup.ONSURFACE = "#FF000000";
					Syvatec.Forms.Models.UISetup.BACKGROUND = "#FFFFFF";
					Syvatec.Forms.Models.UISetup.ONBACKGROUND = "#FF000000";
					Syvatec.Forms.Models.UISetup.ERROR = "#B00020";
					Syvatec.Forms.Models.UISetup.ONERROR = "#FFFFFF";
				}
            }
        }

        public static jsonGetcdcsetup Setup { get; set; }
        public static string CDCSetup => Syvatec.Forms.Models.Connection.AddInSettings["AlreRa"].Properties["CDCSetup"].Value?.ToString();
        public static HomePage HomePage { get; set; }

        public static CustomerDataCapturePage CustomerDataCapturePage { get; set; }
        public static BackdropSearchPage SearchPage { get; private set; }
        public static Result_LoyaltyCustomer CurrentLoyaltyCustomer { get; set; }
        public static NavigationPageEx CustomerDataCaptureNavigationPage { get; set; }
        public static Dictionary<string, UriImageSource> Images;
        public static double UI_FontScale { get; set; } = 0;


        /// <summary>
        ///	Init Module
        /// </summary>
        public static void Init()
        {
            Resources.AppResources.Culture = System.Threading.Thread.CurrentThread.CurrentUICulture;

            Syvatec.Forms.Syvatec.Modules.Add(typeof(AlreRa).GetTypeInfo().Assembly, isMainApplication);

            // JsonClasses
            foreach (var i in Assembly.GetExecutingAssembly().GetTypes().Where(t => t.Name.StartsWith("json")).ToDictionary(i => i.Name.Substring(4).ToLower(), i => i))
            {
                Syvatec.Forms.Syvatec.JsonClasses.Add(i.Key, i.Value);
            }

            Syvatec.Forms.Syvatec.AfterLogged.Add(async () =>
            {
                await SyvatecService.GetSetup();
            });

            Syvatec.Forms.Services.SyvatecService.WebSocketService.SubscribeServices.Enqueue(SyvatecService.Sync_Offline);

            #region SyncObjs
            Syvatec.Forms.Syvatec.SyncObj_Subscriptions.Add(new SyvatecSyncObj()
            {
                SyncObjs = new string[] { "Country", "Municipality", "MunicipalityZipCode", "StateProvince" },
                IsLoading = () => string.IsNullOrEmpty(CDCSetup) == false,
                Init = () => InitSyncObj()
            });
            #endregion

            #region AddInSettings
            Syvatec.Forms.Syvatec.AddInSettings(key: "AlreRa", new Syvatec.Forms.Models.AddInSetting
            {
                Title = "Customer Data Capture",
                Properties = new Dictionary<string, Syvatec.Forms.Models.AddInSettingsValue>
                {
                    { nameof(CDCSetup), new Syvatec.Forms.Models.AddInSettingsValue
                        {
                            Type = typeof(string),
                            Label = "Setup",
                            Value = "",
                            Mandatory = IsMainApplication,
                            Converter = new Syvatec.Forms.Converters.Code2DynamicObjectConverter(),
                            ChoicesBindingName = ".",
                            GetItemsSource = async ( connection, objs ) =>
                            {
                                return await SyvatecService.GetCDC_AppSetup(connection);
                            },
                        }
                    }
                }
            });
            #endregion


			// Check Connectivity
			MessagingCenter.Subscribe<object, Syvatec.Forms.Syvatec.NetworkAccessEnum>(Syvatec.Forms.Services.SyvatecService.MessageHub, "ConnectivityStatus", ConnectivityStatusSubscription);

            
            if (isMainApplication)
            {
                // Build HomePage
                Syvatec.Forms.Syvatec.HomePage = HomePage = new HomePage();
			}

			SearchPage = new BackdropSearchPage();
		}



        private static void ConnectivityStatusSubscription(object sender, Syvatec.Forms.Syvatec.NetworkAccessEnum status)
        {
			if (status >= Syvatec.Forms.Syvatec.NetworkAccessEnum.Internet)
			{
				MessagingCenter.Send<object, EnableItemsExt[]>(Syvatec.Forms.Services.SyvatecService.MessageHub, "EnableItemsExt", new EnableItemsExt[] { new EnableItemsExt("AlreRa_CustomerDataCapture", CustomerDataCaptureNavigationPage != null),
																						new EnableItemsExt("AlreRa_CustomerWaitingForDoubleOptin", CustomerDataCaptureNavigationPage != null),
																						new EnableItemsExt("AlreRa_Search", true) });
			}
			else
			{
				MessagingCenter.Send<object, EnableItemsExt[]>(Syvatec.Forms.Services.SyvatecService.MessageHub, "EnableItemsExt", new EnableItemsExt[] { new EnableItemsExt("AlreRa_CustomerDataCapture", false), 
																						new EnableItemsExt("AlreRa_CustomerWaitingForDoubleOptin", false),
																						new EnableItemsExt("AlreRa_Search", false) });
			}
		}
		public static bool InitSyncObj()
		{
			var result = false;
			
			if (string.IsNullOrEmpty(CDCSetup) == false)
			{
				Syvatec.Forms.Syvatec.RealmDB((Realms.Realm realm) =>
				{
					realm.Write(() => 
					{ 
						if (realm.Find<Syvatec.Forms.Models.SyncObj>("Country") == null) 
						{ 
							result = true; 
							realm.Add(new Syvatec.Forms.Models.SyncObj { AddIn = "Syvatec.Forms", Name = "Country", Mode = Syvatec.Forms.Models.SyncTypeEnum.Sync }); 
						}
						if (realm.Find<Syvatec.Forms.Models.SyncObj>("Municipality") == null) 
						{ 
							result = true;
							realm.Add(new Syvatec.Forms.Models.SyncObj { AddIn = "Syvatec.Forms", Name = "Municipality", Mode = Syvatec.Forms.Models.SyncTypeEnum.Sync }); 
						}
						if (realm.Find<Syvatec.Forms.Models.SyncObj>("MunicipalityZipCode") == null) 
						{ 
							result = true;
							realm.Add(new Syvatec.Forms.Models.SyncObj { AddIn = "Syvatec.Forms", Name = "MunicipalityZipCode", Priority = 1, Mode = Syvatec.Forms.Models.SyncTypeEnum.Sync }); 
						}
						if (realm.Find<Syvatec.Forms.Models.SyncObj>("StateProvince") == null) 
						{ 
							result = true;
							realm.Add(new Syvatec.Forms.Models.SyncObj { AddIn = "Syvatec.Forms", Name = "StateProvince", Mode = Syvatec.Forms.Models.SyncTypeEnum.Sync }); 
						}
						return; 
					});
					return;
				});
			}
			return result;
		}

        public static void AddFlyoutItem(Shell shell, FlyoutItemsEnum item)
        {
            ShellSection section = null;
            switch (item)
            {
                case FlyoutItemsEnum.Home:
                    HomePage.RefreshTitleView = true;
                    section = new ShellSection
                    {
                        Icon = new FontImageSource()
                        {
                            FontFamily = "Icons",
                            Glyph = Syvatec.Forms.Resources.Alias.home,
                            Size = 24
                        },
                        Title = Syvatec.Forms.Resources.AppResources.Home,
                        Route = "home",
                    };
                    section.SetDynamicResource(Shell.ItemTemplateProperty, "FlyoutTemplates");

                    section.Items.Add(new ShellContent
                    {
                        Content = HomePage
                    });
                    break;
            }

            if (section != null)
            {
                Flyout.TabBars.Items.Add(section);
            }
        }

        public static bool CustomerDataCaptureIsValid() => CustomerDataCaptureNavigationPage != null && Syvatec.Forms.Syvatec.ModuleIsVisible("AlreRa");

        public static void Edit(Syvatec.Forms.Models.DynamicObject data)
        {
            ShowCustomerDataCapture(data);
        }

        public static void ShowCustomerDataCapture(Syvatec.Forms.Models.DynamicObject data = null)
        {
            if (CustomerDataCaptureNavigationPage != null && CustomerDataCapturePage != null)
            {
                CustomerDataCaptureNavigationPage.Parent = null;
                CustomerDataCapturePage.Clear(data);
                Syvatec.Forms.Syvatec.InvokeOnMainThread(async () =>
                {
                    await Syvatec.Forms.Syvatec.ShowModal(CustomerDataCaptureNavigationPage);
                });
            }
        }

        public static void AddMenuItem(Shell shell, FlyoutMenuItemsEnum item)
        {
            MenuItem menuItem = null;

            switch (item)
            {
                case FlyoutMenuItemsEnum.Search:
                    menuItem = new MenuItem
                    {
                        Text = Syvatec.Forms.Resources.AppResources.Search,
                        Command = new Command(async () =>
                        {

#if !DEBUG
							if (Syvatec.Forms.Syvatec.IsConnected >= Syvatec.Forms.Syvatec.NetworkAccessEnum.Internet)
							{
#endif
                            Shell.Current.FlyoutIsPresented = false;
                            await Task.Delay(300);
                            Syvatec.Forms.Views.Flyout.ViewModel.IsBusy = true;
                            await Task.Delay(50);

                            AlreRa.SearchPage.SearchText = null;
                            AlreRa.SearchPage.Parent = null;
                            AlreRa.SearchPage.ViewModel.Clear();
                            await Syvatec.Forms.Syvatec.Show(AlreRa.SearchPage);

#if !DEBUG
							}
#endif
                        })
                    };
                    Flyout.ViewModel.ItemsExt["AlreRa_Search"] = new ItemMenuExt(Syvatec.Forms.Resources.Alias.search, Syvatec.Forms.Resources.AppResources.Search);
                    Syvatec.Forms.Syvatec.InvokeOnMainThread(() => menuItem.SetBinding(MenuItem.TextProperty, "ItemsExt[AlreRa_Search].Text"));
                    break;

                case FlyoutMenuItemsEnum.CustomerDataCapture:
                    menuItem = new MenuItem
                    {
                        Text = AppResources.CustomerDataCapture,
                        Command = new Command(async () =>
                        {
#if !DEBUG
							if (Syvatec.Forms.Syvatec.IsConnected >= Syvatec.Forms.Syvatec.NetworkAccessEnum.Internet)
							{
                                if (AlreRa.CustomerDataCaptureNavigationPage != null)
                                {
#endif
                            Shell.Current.FlyoutIsPresented = false;
                            await Task.Delay(300);
                            Syvatec.Forms.Views.Flyout.ViewModel.IsBusy = true;
                            await Task.Delay(50);

                            AlreRa.ShowCustomerDataCapture();

#if !DEBUG
                                }
							}
#endif
                        })
                    };
                    Flyout.ViewModel.ItemsExt["AlreRa_CustomerDataCapture"] = new ItemMenuExt(Syvatec.Forms.Resources.Alias.loyalty, AppResources.CustomerDataCapture);
                    Syvatec.Forms.Syvatec.InvokeOnMainThread(() => menuItem.SetBinding(MenuItem.TextProperty, "ItemsExt[AlreRa_CustomerDataCapture].Text"));
                    break;

                case FlyoutMenuItemsEnum.CustomerWaitingForDoubleOptin:
                    if (AlreRa.Setup?.setup["DisableMailDoubleOptin"]?.ToString() != "1")
                    {
                        menuItem = new MenuItem
                        {
                            Text = AppResources.CustomerWaitingForDoubleOptin,
                            Command = new Command(async () =>
                            {
#if !DEBUG
								if (Syvatec.Forms.Syvatec.IsConnected >= Syvatec.Forms.Syvatec.NetworkAccessEnum.Internet)
								{
                                    if (AlreRa.CustomerDataCaptureNavigationPage != null)
                                    {
#endif
                                if (AlreRa.Setup?.setup["DisableMailDoubleOptin"]?.ToString() != "1")
                                {
                                    Shell.Current.FlyoutIsPresented = false;
                                    await Task.Delay(300);
                                    Syvatec.Forms.Views.Flyout.ViewModel.IsBusy = true;
                                    await Task.Delay(50);

                                    await Syvatec.Forms.Syvatec.Show(new WaitingForActivationPage());
                                }

#if !DEBUG
                                    }
								}
#endif
                            })
                        };
                        Flyout.ViewModel.ItemsExt["AlreRa_CustomerWaitingForDoubleOptin"] = new ItemMenuExt(Syvatec.Forms.Resources.Alias.pending_actions, AppResources.CustomerWaitingForDoubleOptin);
                        Syvatec.Forms.Syvatec.InvokeOnMainThread(() => menuItem.SetBinding(MenuItem.TextProperty, "ItemsExt[AlreRa_CustomerWaitingForDoubleOptin].Text"));
                    }
                    break;

                case FlyoutMenuItemsEnum.Logout:
                    menuItem = new MenuItem
                    {
                        Text = Syvatec.Forms.Resources.AppResources.Logout,
                        Command = new Command(async () =>
                        {
                            Shell.Current.FlyoutIsPresented = false;
                            await Task.Delay(300);

                            if (await Syvatec.Forms.Syvatec.DisplayAlert(string.Format(Syvatec.Forms.Resources.AppResources.DoYouWantToDisconnect_, Syvatec.Forms.Services.SyvatecService.CurrentUser?.UserName), Syvatec.Forms.Resources.AppResources.Disconnect))
                            {
                                Syvatec.Forms.Services.SyvatecService.CurrentUser = null;
                                Syvatec.Forms.Services.SyvatecService.UserInfo = null;
                                Syvatec.Forms.Services.SyvatecService.SystemInfo = null;
                                MessagingCenter.Send<object, bool>(Syvatec.Forms.Services.SyvatecService.MessageHub, "IsLogged", false);
                                await Syvatec.Forms.Syvatec.HomePage.Show();
                            }

                        })
                    };

                    Flyout.ViewModel.ItemsExt["AlreRa_Logout"] = new ItemMenuExt(Syvatec.Forms.Resources.Alias.power_settings_new, Syvatec.Forms.Resources.AppResources.Logout);
                    Syvatec.Forms.Syvatec.InvokeOnMainThread(() => menuItem.SetBinding(MenuItem.TextProperty, "ItemsExt[AlreRa_Logout].Text"));
                    menuItem.SetDynamicResource(Shell.MenuItemTemplateProperty, "FooterMenuTemplate");
                    break;
            }

            if (menuItem != null)
            {
                shell.Items.Add(menuItem);
            }
        }


        public static bool EngageScan(string barcode, out ISearch result)
        {
            result = null;
            try
            {
                ISearch task_result = null;
                using (ManualResetEvent resetEvent = new ManualResetEvent(false))
                {
                    Task.Run(async () =>
                    {
                        try
                        {
                            var _result = await SyvatecService.SearchLoyaltyCustomers($"field(loyaltycards.code) eq('{barcode?.Replace("'", "''")}')");
                            if (_result != null && _result.Count > 0)
                            {
                                task_result = _result.FirstOrDefault();
                            }
                        }
                        finally
                        {
                            resetEvent.Set();
                        }
                    });

                    resetEvent.WaitOne();

                    result = task_result;
                }
            }
            catch(Exception ex)
            {
                System.Console.WriteLine($"AlreRa.EngageScan: Throw Exceptions {ex.Message}");
            }
            return result != null;
        }
    }
}
