/*
 * Declares the WCF message contracts for the registration service's four operations, Retrieve,
 * Submit, Unsubscribe and GetLicenseKey, and a ClientBase client that sends them. Every request
 * carries the organization's OrgFeatureInfo and VersionInfo, followed by that operation's own
 * values. Every response carries the operation's result, followed by an ErrorCode named verr. For
 * each operation the client offers two forms that go straight to the channel: the message form and
 * its Task form. A third, parameter form builds the request, calls the message form synchronously
 * and splits the response into the return value and the out verr.
 */
using TelriNia.Xrm.PowerPack.RegistrationService;

/// <summary>
/// IsWrapped puts the body members inside one element named by WrapperName, in the namespace given.
/// Order fixes their sequence in that element. A change to a wrapper name, member name, namespace
/// or Order therefore changes what goes over the wire, and the service no longer matches it.
/// </summary>
[System.ServiceModel.MessageContractAttribute(WrapperName="Retrieve", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class RetrieveRequest {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public OrgFeatureInfo info;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public VersionInfo version;
}

[System.ServiceModel.MessageContractAttribute(WrapperName="RetrieveResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class RetrieveResponse {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public RetrieveResults RetrieveResult;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public ErrorCode verr;
}

[System.ServiceModel.MessageContractAttribute(WrapperName="Submit", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class SubmitRequest {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public OrgFeatureInfo info;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public VersionInfo version;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
    public RegFormValues values;
    
    /// <summary>
    /// captchaUuid and captchaFriendlyCode are passed on as given; nothing here checks them against
    /// a Retrieve result.
    /// </summary>
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=3)]
    public string captchaUuid;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=4)]
    public string captchaFriendlyCode;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=5)]
    public string encryptedUserCount;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=6)]
    public string orgFriendlyName;
}

[System.ServiceModel.MessageContractAttribute(WrapperName="SubmitResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class SubmitResponse {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public SubmitResults SubmitResult;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public ErrorCode verr;
}

[System.ServiceModel.MessageContractAttribute(WrapperName="Unsubscribe", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class UnsubscribeRequest {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public OrgFeatureInfo info;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public VersionInfo version;
}

[System.ServiceModel.MessageContractAttribute(WrapperName="UnsubscribeResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class UnsubscribeResponse {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public Status UnsubscribeResult;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public ErrorCode verr;
}

[System.ServiceModel.MessageContractAttribute(WrapperName="GetLicenseKey", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class GetLicenseKeyRequest {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public OrgFeatureInfo info;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public VersionInfo version;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
    public string encryptedUserCount;
}

[System.ServiceModel.MessageContractAttribute(WrapperName="GetLicenseKeyResponse", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
public class GetLicenseKeyResponse {
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
    public string GetLicenseKeyResult;
    
    [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
    public ErrorCode verr;
}

/// <summary>
/// Client of the registration service: each call wraps its arguments in the request message and
/// hands back the result and the service's ErrorCode from the response.
/// </summary>
public class RegisterClient : System.ServiceModel.ClientBase<IRegister>, IRegister {
    
    /// <summary>
    /// Both the binding and the address are required; no constructor here reads an endpoint from
    /// configuration.
    /// </summary>
    public RegisterClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
            base(binding, remoteAddress) {
    }
    
    public RetrieveResponse Retrieve(RetrieveRequest request) {
        // Each message form only forwards to the channel that ClientBase opens for this binding
        // and address. Transport failures and faults come back as exceptions, not through verr.
        return base.Channel.Retrieve(request);
    }
    
    public System.Threading.Tasks.Task<RetrieveResponse> RetrieveAsync(RetrieveRequest request) {
        return base.Channel.RetrieveAsync(request);
    }
    
    public RetrieveResults Retrieve(OrgFeatureInfo info, VersionInfo version, out ErrorCode verr) {
        RetrieveResponse retVal = Retrieve(new RetrieveRequest { info = info, version = version });
        verr = retVal.verr;
        return retVal.RetrieveResult;
    }
    
    public SubmitResponse Submit(SubmitRequest request) {
        return base.Channel.Submit(request);
    }
    
    public System.Threading.Tasks.Task<SubmitResponse> SubmitAsync(SubmitRequest request) {
        return base.Channel.SubmitAsync(request);
    }
    
    public SubmitResults Submit(OrgFeatureInfo info, VersionInfo version, RegFormValues values, string captchaUuid, string captchaFriendlyCode, string encryptedUserCount, string orgFriendlyName, out ErrorCode verr) {
        // The parameters are copied into the request one for one. Their Order in SubmitRequest,
        // not the order of this parameter list, fixes the order on the wire.
        SubmitResponse retVal = Submit(new SubmitRequest { info = info, version = version, values = values, captchaUuid = captchaUuid,
                                                           captchaFriendlyCode = captchaFriendlyCode, encryptedUserCount = encryptedUserCount, orgFriendlyName = orgFriendlyName });
        verr = retVal.verr;
        return retVal.SubmitResult;
    }
    
    public UnsubscribeResponse Unsubscribe(UnsubscribeRequest request) {
        return base.Channel.Unsubscribe(request);
    }
    
    public System.Threading.Tasks.Task<UnsubscribeResponse> UnsubscribeAsync(UnsubscribeRequest request) {
        return base.Channel.UnsubscribeAsync(request);
    }
    
    public Status Unsubscribe(OrgFeatureInfo info, VersionInfo version, out ErrorCode verr) {
        // Same pattern as Retrieve: the request is built from the two shared values, then verr and
        // the Status result are split out.
        UnsubscribeResponse retVal = Unsubscribe(new UnsubscribeRequest { info = info, version = version });
        verr = retVal.verr;
        return retVal.UnsubscribeResult;
    }
    
    public GetLicenseKeyResponse GetLicenseKey(GetLicenseKeyRequest request) {
        return base.Channel.GetLicenseKey(request);
    }
    
    public System.Threading.Tasks.Task<GetLicenseKeyResponse> GetLicenseKeyAsync(GetLicenseKeyRequest request) {
        return base.Channel.GetLicenseKeyAsync(request);
    }
    
    public string GetLicenseKey(OrgFeatureInfo info, VersionInfo version, string encryptedUserCount, out ErrorCode verr) {
        // The licence key comes back as a plain string, null when the reply leaves it nil; verr
        // says whether the service refused.
        GetLicenseKeyResponse retVal = GetLicenseKey(new GetLicenseKeyRequest { info = info, version = version, encryptedUserCount = encryptedUserCount });
        verr = retVal.verr;
        return retVal.GetLicenseKeyResult;
    }
}
