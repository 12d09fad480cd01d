using Topshelf;

namespace VeldadexService
{
    /// <summary>
    /// Entry point that registers the service with Topshelf.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            HostFactory.Run(x =>
            {
                x.Service<VeldadexService>(s =>
                {
                    // Schema updates run in the VeldadexService constructor, so they happen when
                    // Topshelf builds the instance, before Start.
                    s.ConstructUsing(name => new VeldadexService());
                    // Start returns a task that Topshelf ignores here; only returning normally
                    // counts as started.
                    s.WhenStarted(tc => tc.Start());
                    s.WhenStopped(tc => tc.Stop());
                });

                x.RunAsPrompt();

                x.SetDescription("dnaFusion Veldadex Driver");
                x.SetDisplayName("dnaFusion Veldadex Driver");
                x.SetServiceName("PrilaRio.dnaFusion.Veldadex");
            });

        }
    }
}
