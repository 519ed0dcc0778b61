/*
 * The apps that the connected robot controller has registered, by id. The CYVIREL client
 * registers and unregisters them as the controller announces them ("APP <id> Register" /
 * "Unregister") and drops them all when the connection ends; the program editor reads their
 * functions. UI events of the apps' controls leave through UIEvent, to which the CYVIREL client
 * listens to send them to the controller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using RobotControl.PkgUserInterface.Apps.Elements.Events;

namespace RobotControl.Apps
{
    /// <summary>
    /// Registry of the robot-side apps (singleton).
    /// </summary>
    public class AppManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static AppManager Instance { get; } = new AppManager();

        public delegate void AppUIEventHandler(string appid, AppUIEvent appEvent);

        /// <summary>Raised when the user acts on a control of an app's UI.</summary>
        public event AppUIEventHandler UIEvent;

        private readonly ConcurrentDictionary<string, App> m_apps = new ConcurrentDictionary<string, App>();

        private AppManager()
        {
        }

        /// <summary>Registered apps by id.</summary>
        public IReadOnlyDictionary<string, App> Apps
        {
            get { return m_apps; }
        }

        /// <summary>The app with this id, or null.</summary>
        public App Get(string appid)
        {
            return m_apps.TryGetValue(appid, out App app) ? app : null;
        }

        /// <summary>
        /// Registers an app from its XML description (see App); an app of the same id is replaced
        /// and its UI removed. An unreadable description is logged and registers nothing.
        /// </summary>
        public void Register(string appid, string appInit)
        {
            App app;
            try
            {
                app = new App(appid, appInit);
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not register app \"{0}\": {1}", appid, e.Message);
                return;
            }
            log.InfoFormat("Registering app \"{0}\" ({1} {2}, {3} functions)", appid, app.Label, app.Version, app.AppFunctions.Count);
            App old = null;
            m_apps.AddOrUpdate(appid, app, (id, existing) => { old = existing; return app; });
            old?.UnregisterRibbonAndMainUI();
        }

        /// <summary>Removes an app and its UI; unknown ids are ignored.</summary>
        public void Unregister(string appid)
        {
            if (m_apps.TryRemove(appid, out App app))
            {
                log.InfoFormat("Unregistering app \"{0}\"", appid);
                app.UnregisterRibbonAndMainUI();
            }
        }

        /// <summary>Removes all apps and their UIs.</summary>
        public void UnregisterAll()
        {
            foreach (string appid in m_apps.Keys)
            {
                Unregister(appid);
            }
        }

        /// <summary>Passes a UI event of an app's control on to UIEvent.</summary>
        internal void OnUIEvent(string appid, AppUIEvent appEvent)
        {
            UIEvent?.Invoke(appid, appEvent);
        }
    }
}
