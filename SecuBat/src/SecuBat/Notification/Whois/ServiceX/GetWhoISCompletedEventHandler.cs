using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace SecuBat.Notification.Whois.ServiceX {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.42")]
    public delegate void GetWhoISCompletedEventHandler(object sender, GetWhoISCompletedEventArgs e);
	
}
