namespace YouTubeGrabber.com.youtubedriver.www {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.1")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="YouTubeDriverSoap", Namespace="http://tempuri.org/")]
    public partial class YouTubeDriver : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        /// <remarks/>
        public YouTubeDriver() {
            this.Url = "http://licensing.example/WebService/RegistrationService.asmx";
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/isRegistered", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool isRegistered(string registrationCode, string product, string computerName) {
            object[] results = this.Invoke("isRegistered", new object[] {
                        registrationCode,
                        product,
                        computerName});
            return ((bool)(results[0]));
        }
    }
}
