namespace CSVImport.ManageAddressBookService {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("WsdlPlus", "1.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ManageAddressBookSoap", Namespace="http://domains.live.com/Service/ManageAddressBook/V1.0")]
    public class ManageAddressBook : System.Web.Services.Protocols.SoapHttpClientProtocol {

        public DomainAuthHeader DomainAuthHeaderValue;

        public ManageAddressBook() {
            this.Url = "https://domains.live.com/service/manageaddressbook.asmx";
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://domains.live.com/Service/ManageAddressBook/V1.0/GetLoginUrl", RequestNamespace="http://domains.live.com/Service/ManageAddressBook/V1.0", ResponseNamespace="http://domains.live.com/Service/ManageAddressBook/V1.0", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetLoginUrl(string memberNameIn) {
            object[] results = this.Invoke("GetLoginUrl", new object[] {
                        memberNameIn});
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://domains.live.com/Service/ManageAddressBook/V1.0/GetLoginDataTemplate", RequestNamespace="http://domains.live.com/Service/ManageAddressBook/V1.0", ResponseNamespace="http://domains.live.com/Service/ManageAddressBook/V1.0", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetLoginDataTemplate() {
            object[] results = this.Invoke("GetLoginDataTemplate", new object[0]);
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://domains.live.com/Service/ManageAddressBook/V1.0/VerifyAuthData", RequestNamespace="http://domains.live.com/Service/ManageAddressBook/V1.0", ResponseNamespace="http://domains.live.com/Service/ManageAddressBook/V1.0", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool VerifyAuthData(string authData) {
            object[] results = this.Invoke("VerifyAuthData", new object[] {
                        authData});
            return ((bool)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapHeaderAttribute("DomainAuthHeaderValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://domains.live.com/Service/ManageAddressBook/V1.0/TestConnection", RequestNamespace="http://domains.live.com/Service/ManageAddressBook/V1.0", ResponseNamespace="http://domains.live.com/Service/ManageAddressBook/V1.0", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string TestConnection(string name) {
            object[] results = this.Invoke("TestConnection", new object[] {
                        name});
            return ((string)(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapHeaderAttribute("DomainAuthHeaderValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://domains.live.com/Service/ManageAddressBook/V1.0/SetContactProperties", RequestNamespace="http://domains.live.com/Service/ManageAddressBook/V1.0", ResponseNamespace="http://domains.live.com/Service/ManageAddressBook/V1.0", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void SetContactProperties(string domainName, string memberNameIn, [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)] Property[] properties) {
            this.Invoke("SetContactProperties", new object[] {
                        domainName,
                        memberNameIn,
                        properties});
        }
        
        [System.Web.Services.Protocols.SoapHeaderAttribute("DomainAuthHeaderValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://domains.live.com/Service/ManageAddressBook/V1.0/CreateContact", RequestNamespace="http://domains.live.com/Service/ManageAddressBook/V1.0", ResponseNamespace="http://domains.live.com/Service/ManageAddressBook/V1.0", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void CreateContact(string domainName, string memberNameIn, [System.Xml.Serialization.XmlArrayItemAttribute(IsNullable=false)] Property[] properties) {
            this.Invoke("CreateContact", new object[] {
                        domainName,
                        memberNameIn,
                        properties});
        }
        
        [System.Web.Services.Protocols.SoapHeaderAttribute("DomainAuthHeaderValue")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://domains.live.com/Service/ManageAddressBook/V1.0/DeleteContact", RequestNamespace="http://domains.live.com/Service/ManageAddressBook/V1.0", ResponseNamespace="http://domains.live.com/Service/ManageAddressBook/V1.0", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void DeleteContact(string domainName, string memberNameIn) {
            this.Invoke("DeleteContact", new object[] {
                        domainName,
                        memberNameIn});
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("WsdlPlus", "1.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://domains.live.com/Service/ManageAddressBook/V1.0")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://domains.live.com/Service/ManageAddressBook/V1.0", IsNullable=false)]
    public class DomainAuthHeader : System.Web.Services.Protocols.SoapHeader {
        
        public DomainAuthType DomainAuthType;
        
        public string DomainAuthData;
        
        [System.Xml.Serialization.XmlAnyAttributeAttribute()]
        public System.Xml.XmlAttribute[] AnyAttr;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("WsdlPlus", "1.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://domains.live.com/Service/ManageAddressBook/V1.0")]
    public class Property {
        
        public string Name;
        
        public string Value;
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("WsdlPlus", "1.0.0.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://domains.live.com/Service/ManageAddressBook/V1.0")]
    public enum DomainAuthType {
        
        PassportTicket,
    }
}
