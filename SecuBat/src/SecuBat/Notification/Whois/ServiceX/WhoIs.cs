using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace SecuBat.Notification.Whois.ServiceX {
  
  
  [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.42")]
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.ComponentModel.DesignerCategoryAttribute("code")]
  [System.Web.Services.WebServiceBindingAttribute(Name="WhoIsSoap", Namespace="http://www.WebserviceX.NET")]
  public class WhoIs : System.Web.Services.Protocols.SoapHttpClientProtocol {
    
    private System.Threading.SendOrPostCallback GetWhoISOperationCompleted;
    
    private bool useDefaultCredentialsSetExplicitly;

    private GetWhoISCompletedEventHandler getWhoISCompleted;
    
    public WhoIs() {
      this.Url = "http://www.webservicex.net/whois.asmx";
      if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
        this.UseDefaultCredentials = true;
        this.useDefaultCredentialsSetExplicitly = false;
      }
      else {
        this.useDefaultCredentialsSetExplicitly = true;
      }
    }
    
    public new string Url {
      get {
        return base.Url;
      }
      set {
        if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                    && (this.useDefaultCredentialsSetExplicitly == false)) 
                    && (this.IsLocalFileSystemWebService(value) == false))) {
          base.UseDefaultCredentials = false;
        }
        base.Url = value;
      }
    }
    
    public new bool UseDefaultCredentials {
      get {
        return base.UseDefaultCredentials;
      }
      set {
        base.UseDefaultCredentials = value;
        this.useDefaultCredentialsSetExplicitly = true;
      }
    }
    
    public event GetWhoISCompletedEventHandler GetWhoISCompleted {
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      add {
        this.getWhoISCompleted += value;
      }
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
      remove {
        this.getWhoISCompleted -= value;
      }
    }
    
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.WebserviceX.NET/GetWhoIS", RequestNamespace="http://www.WebserviceX.NET", ResponseNamespace="http://www.WebserviceX.NET", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public string GetWhoIS(string HostName) {
      object[] results = this.Invoke("GetWhoIS", new object[] {
                        HostName});
      return ((string)(results[0]));
    }
    
    public System.IAsyncResult BeginGetWhoIS(string HostName, System.AsyncCallback callback, object asyncState) {
      return this.BeginInvoke("GetWhoIS", new object[] {
                        HostName}, callback, asyncState);
    }
    
    public string EndGetWhoIS(System.IAsyncResult asyncResult) {
      object[] results = this.EndInvoke(asyncResult);
      return ((string)(results[0]));
    }
    
    public void GetWhoISAsync(string HostName) {
      this.GetWhoISAsync(HostName, null);
    }
    
    public void GetWhoISAsync(string HostName, object userState) {
      if ((this.GetWhoISOperationCompleted == null)) {
        this.GetWhoISOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetWhoISOperationCompleted);
      }
      this.InvokeAsync("GetWhoIS", new object[] {
                        HostName}, this.GetWhoISOperationCompleted, userState);
    }
    
    private void OnGetWhoISOperationCompleted(object arg) {
      if ((this.getWhoISCompleted != null)) {
        System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
        this.getWhoISCompleted(this, new GetWhoISCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
      }
    }
    
    public new void CancelAsync(object userState) {
      base.CancelAsync(userState);
    }
    
    private bool IsLocalFileSystemWebService(string url) {
      if (((url == null) 
                || (url == string.Empty))) {
        return false;
      }
      System.Uri wsUri = new System.Uri(url);
      if (((wsUri.Port >= 1024) 
                  && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
        return true;
      }
      return false;
    }
  }
  
  [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "2.0.50727.42")]
  [System.Diagnostics.DebuggerStepThroughAttribute()]
  [System.ComponentModel.DesignerCategoryAttribute("code")]
  public class GetWhoISCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    
    private object[] results;
    
    internal GetWhoISCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
            base(exception, cancelled, userState) {
      this.results = results;
    }
    
    public string Result {
      get {
        this.RaiseExceptionIfNecessary();
        return ((string)(this.results[0]));
      }
    }
  }
}
