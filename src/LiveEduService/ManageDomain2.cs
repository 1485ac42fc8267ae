namespace LiveEduService {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("WsdlPlus", "1.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ManageDomain2Soap", Namespace="http://domains.live.com/Service/ManageDomain2/V1.0")]
    public class ManageDomain2 : System.Web.Services.Protocols.SoapHttpClientProtocol {

        public ManageDomain2Authorization ManageDomain2AuthorizationValue;

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://domains.live.com/Service/ManageDomain2/V1.0/GetLoginUrl", RequestNamespace="http://domains.live.com/Service/ManageDomain2/V1.0", ResponseNamespace="http://domains.live.com/Service/ManageDomain2/V1.0", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetLoginUrl(string memberNameIn) {
            object[] results = this.Invoke("GetLoginUrl", new object[] {
                        memberNameIn});
            return ((string)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://domains.live.com/Service/ManageDomain2/V1.0/GetLoginDataTemplate", RequestNamespace="http://domains.live.com/Service/ManageDomain2/V1.0", ResponseNamespace="http://domains.live.com/Service/ManageDomain2/V1.0", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetLoginDataTemplate() {
            object[] results = this.Invoke("GetLoginDataTemplate", new object[0]);
            return ((string)(results[0]));
        }

        [System.Web.Services.Protocols.SoapHeaderAttribute("ManageDomain2AuthorizationValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://domains.live.com/Service/ManageDomain2/V1.0/CreateMember", RequestNamespace="http://domains.live.com/Service/ManageDomain2/V1.0", ResponseNamespace="http://domains.live.com/Service/ManageDomain2/V1.0", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string CreateMember(string memberNameIn, string password, bool resetPassword, string firstName, string lastName, string lcid) {
            object[] results = this.Invoke("CreateMember", new object[] {
                        memberNameIn,
                        password,
                        resetPassword,
                        firstName,
                        lastName,
                        lcid});
            return ((string)(results[0]));
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("WsdlPlus", "1.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://domains.live.com/Service/ManageDomain2/V1.0")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://domains.live.com/Service/ManageDomain2/V1.0", IsNullable=false)]
    public class ManageDomain2Authorization : System.Web.Services.Protocols.SoapHeader {

        public ManageDomain2AuthorizationType authorizationType;

        public string authorizationData;
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("WsdlPlus", "1.0.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://domains.live.com/Service/ManageDomain2/V1.0")]
    public enum ManageDomain2AuthorizationType {

        PassportTicket,
    }
}
