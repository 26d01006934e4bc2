using System;
using System.Globalization;
using HASPLibrary;

namespace Example
{
    // Does a host's part: usage example IMAGES_FOLDER [LAST_SYNC], with the HASP_… settings of stubs/run.
    class Program
    {
        static void Main(string[] args)
        {
            var service = new HASPService();
            service.imagesPath = args[0];
            service.spSiteName = Environment.GetEnvironmentVariable("HASP_SITE");
            service.graphClient.RequestAdapter.BaseUrl = Environment.GetEnvironmentVariable("HASP_GRAPH");
            service.CreateConnString(Environment.GetEnvironmentVariable("HASP_SQL_SERVER"), Environment.GetEnvironmentVariable("HASP_SQL_DB"),
                Environment.GetEnvironmentVariable("HASP_SQL_LOGIN"), Environment.GetEnvironmentVariable("HASP_SQL_PASSWORD"));

            DateTime? lastSyncd = null;
            if (args.Length > 1)
                lastSyncd = DateTime.Parse(args[1], CultureInfo.InvariantCulture);

            // DownloadImages is async void: it goes on in the background until Enter is pressed.
            service.DownloadImages(lastSyncd);
            Console.WriteLine("Saving photos into " + service.imagesPath + "; press Enter to stop.");
            Console.ReadLine();
        }
    }
}
