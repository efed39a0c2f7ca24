/*
 * Extends Nancy's default bootstrapper to expose its protected application-wide TinyIoC container
 * publicly.
 */
namespace Yak.Cli {
    using Nancy;
    using Nancy.TinyIoc;
    
    
    internal class CustomBootstrapper : DefaultNancyBootstrapper {
        
        public TinyIoCContainer GetAppContainer() {
            return this.ApplicationContainer;
        }
    }
}
