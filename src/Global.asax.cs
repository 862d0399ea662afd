/*
 * Starts the MVC application with one route, so a path such as /Folder/List reaches the Folder
 * controller's List action.
 */
namespace ExtMVCOne {
    using System.Web;
    using System.Web.Mvc;
    using System.Web.Routing;

    /// <summary>
    /// 应用程序。
    /// </summary>
    public class MvcApplication : HttpApplication {
        /// <summary>
        /// 注册路由。
        /// </summary>
        protected void Application_Start() {
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}");
        }
    }
}
