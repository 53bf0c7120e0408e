/*
 * Finds IIS sites that host the webclient and pairs each one with its physical path and
 * application pool. It opens a ServerManager and keeps only sites whose path passes the ToolBox
 * check and that have exactly one application. COM errors are logged once per process and other
 * errors every time. Either way, the sites gathered so far are returned. The site names are logged
 * once, on the first call that finds any.
 */
using Microsoft.Web.Administration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace InstallWizard
{
    public class WebclientIisSite
    {
        /// <summary>
        /// der IIS-Site Namen. 
        /// Im Normalfall DEFAULT Website oder eine benannte Webanwendung
        /// </summary>
        public Site Site { get; private set; }

        public ApplicationPool AppPool { get; private set; }

        /// <summary>
        /// der physikalische Pfad der Webanwendung
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// Instances are built by SelectInstalledWebclients, which sets the private-setter
        /// properties through an object initializer.
        /// </summary>
        internal WebclientIisSite()
        {

        }

        /// <summary>
        /// Static, so these flags hold across all calls for the life of the process.
        /// </summary>
        private static bool comExceptionLoggedOnce = false;
        private static bool loggedOnce = false;
        public static List<WebclientIisSite> SelectInstalledWebclients()
        {
            var webclients = new List<WebclientIisSite>();
            try
            {
                using (var sm = new ServerManager())
                {
                    foreach (var site in sm.Sites)
                    {
                        //check whether the website contains an webclient valid physical path
                        var path = ToolBox.GetWebsiteLocation(site);
                        if (!ToolBox.IsWebclientPath(path))
                        { continue; }

                        // One pool name per application, so the count is the number of
                        // applications.
                        var appPools = site.Applications.Select(x => x.ApplicationPoolName);
                        if (appPools.Count() == 0 || appPools.Count() > 1)
                            continue;//skip: keine App oder mehrere Apps verknüpft

                        // Yields null if no pool has that name; the site is still added.
                        var appPool = sm.ApplicationPools
                            .FirstOrDefault(x => x.Name == appPools.FirstOrDefault());

                        webclients.Add(new WebclientIisSite()
                        {
                            Site = site,
                            AppPool = appPool,
                            Path = path
                        });
                    }
                }
            }
            catch (COMException ex)
            {
                //schreibt die exception nur einmal
                if (!comExceptionLoggedOnce)
                {
                    // Later COM failures are swallowed silently, and the caller gets a partial or
                    // empty list.
                    Global.WriteDebugLog(ex);
                    comExceptionLoggedOnce = true;
                }
            }
            catch (Exception ex)
            {
                Global.WriteErrorLog(ex);
            }

            if (webclients.Count > 0 && !loggedOnce)
            {
                loggedOnce = true;
                Global.WriteDebugLog("Installed Webclients: " + string.Join(";",
                    webclients.Select(x => x.Site.Name)));
            }

            return webclients;
        }

        public override string ToString()
        {
            // Falls back to the type name when no site is set.
            return Site?.Name ?? base.ToString();
        }
    }
    
}
