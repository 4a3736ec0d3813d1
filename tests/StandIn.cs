using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SqlServerStandIn;

namespace OSIsoft.Setup.AF.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in once, on the port that stubs/krb5-realm.sh made a service
    /// principal for, and gives it the sample data of stubs/server.xml as each test changes it.
    /// </summary>
    internal static class StandIn
    {
        private static readonly string DataFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        private static readonly string Port = Environment.GetEnvironmentVariable("SQL_STANDIN_PORT") ??
                                              throw new InvalidOperationException("Source stubs/krb5-realm.sh first.");

        public static readonly string Address = "127.0.0.1," + Port;

        static StandIn()
        {
            new TdsServer(int.Parse(Port), DataFile).Start();
        }

        public static void Serve(Action<XElement> change)
        {
            var data = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.xml"));
            change(data);
            data.Save(DataFile);
        }

        public static XElement Database(this XElement data, string name) =>
            data.Elements("database").Single(d => (string) d.Attribute("name") == name);
    }
}
