// Stand-in licence server: it hosts IDataExchangeService over net.tcp, prints each request's
// function byte and length, and refuses every request with the reply { 1 }. It never grants.
using System;
using System.ServiceModel;

namespace LicenseServer
{
    public class RefusingLicenseService : IDataExchangeService
    {
        public byte[] Exchange(byte[] data)
        {
            Console.WriteLine("request: function " + (data != null && data.Length > 0 ? data[0].ToString() : "-") + ", " + (data == null ? 0 : data.Length) + " bytes: refused");
            return new byte[] { 1 };
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "net.tcp://127.0.0.1:8733/licence";
            ServiceHost host = new ServiceHost(typeof(RefusingLicenseService));
            host.AddServiceEndpoint(typeof(IDataExchangeService), new NetTcpBinding(SecurityMode.None), address);
            host.Open();
            Console.WriteLine("Stand-in licence server at " + address + ", refusing every request. Enter ends it.");
            Console.ReadLine();
            host.Close();
        }
    }
}
