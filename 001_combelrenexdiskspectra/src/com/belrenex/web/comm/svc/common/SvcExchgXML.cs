using System;
using System.Collections.Generic;
using System.Xml ;
using System.IO;
using System.Xml.Serialization ;

namespace com.belrenex.web.comm.svc.common
{
  /// <summary>
  /// Wraps exchange objects in a named root element and serializes them to XML with XmlSerializer;
  /// unpacks them again from that element.
  /// </summary>
  static class SvcExchgXML
  {
    //Public Methods and Properties

    public static Object UnpackExchangeData( XmlDocument PackageData, String RootElementName )
    {
      // The package object is expected to be the root element's first child; a non-element first
      // child makes LocalType null and the later OuterXml read throws.
      XmlElement LocalRootElement = PackageData.DocumentElement ;

      //Check root element - must match expected

      if ( LocalRootElement.Name != RootElementName )  return null ;

      //Get package type element

      XmlElement LocalType = ( LocalRootElement.FirstChild as XmlElement ) ;
      // Processing instructions and whitespace are kept here so the serialized object's text comes
      // back exactly as it was written.
      XmlReaderSettings LocalReaderSettings = new XmlReaderSettings() ;
      LocalReaderSettings.CheckCharacters = true ;
      LocalReaderSettings.IgnoreComments = true ;
      //Getting rid of "inner" XML declarations makes an XML version 1.1 document ...
      //.. when treated as "fragments" of 1.1 documents
      LocalReaderSettings.IgnoreProcessingInstructions = false ;
      LocalReaderSettings.IgnoreWhitespace = false ;
      // Auto conformance lets the reader accept the extracted element as either a document or a
      // fragment.
      LocalReaderSettings.ConformanceLevel = ConformanceLevel.Auto ;

      //Read it in ...

      XmlReader LocalReader = XmlReader.Create( new StringReader( LocalType.OuterXml ), LocalReaderSettings ) ;
      Type LocalObjectType = null ;

      //Find expected type of package

      switch ( LocalType.Name )
      {
      case "ProdReqMessages" :
        LocalObjectType = typeof( ProdReqMessages ) ;
        break ;
      case "ProdVerReqMessages" :
        LocalObjectType = typeof( ProdVerReqMessages ) ;
        break ;
      case "ProdReqTrialLic" :
        LocalObjectType = typeof( ProdReqTrialLic ) ;
        break ;
      case "ProdVerReqTrialLic" :
        LocalObjectType = typeof( ProdVerReqTrialLic ) ;
        break ;
      case "ProdReqUpdates" :
        LocalObjectType = typeof( ProdReqUpdates ) ;
        break ;
      case "ProdVerReqUpdates" :
        LocalObjectType = typeof( ProdVerReqUpdates ) ;
        break ;
      case "ProdReqRegLicense" :
        LocalObjectType = typeof( ProdReqRegLicense ) ;
        break ;
      case "ProdVerReqRegLicense" :
        LocalObjectType = typeof( ProdVerReqRegLicense ) ;
        break ;
      case "ProdReqRegConfirm" :
        LocalObjectType = typeof( ProdReqRegConfirm ) ;
        break ;
      case "ProdVerReqRegConfirm" :
        LocalObjectType = typeof( ProdVerReqRegConfirm ) ;
        break ;
      case "ProdRespMessages" :
        LocalObjectType = typeof( ProdRespMessages ) ;
        break ;
      case "ProdRespTrialLic" :
        LocalObjectType = typeof( ProdRespTrialLic ) ;
        break ;
      case "ProdRespUpdates" :
        LocalObjectType = typeof( ProdRespUpdates ) ;
        break ;
      case "ProdRespLicReg" :
        LocalObjectType = typeof( ProdRespLicReg ) ;
        break ;
      case "ProdRespLicRegConfirm" :
        LocalObjectType = typeof( ProdRespLicRegConfirm ) ;
        break ;
      case "FileReqBatch" :
        LocalObjectType = typeof( FileReqBatch ) ;
        break ;
      case "FileReqBatchResp" :
        LocalObjectType = typeof( FileReqBatchResp ) ;
        break ;
      case "FileReqFilePrep" :
        LocalObjectType = typeof( FileReqFilePrep ) ;
        break ;
      case "FileReqFilePrepResp" :
        LocalObjectType = typeof( FileReqFilePrepResp ) ;
        break ;
      case "FileReqFileLoad" :
        LocalObjectType = typeof( FileReqFileLoad ) ;
        break ;
      case "FileReqFileLoadResp" :
        LocalObjectType = typeof( FileReqFileLoadResp ) ;
        break ;
      }

      XmlSerializer LocalDeserializer = new XmlSerializer( LocalObjectType ) ;

      return LocalDeserializer.Deserialize( LocalReader ) ;
    }

    /// <summary>
    /// Comments, processing instructions and whitespace are dropped when loading the full string;
    /// the root name must still match or null is returned.
    /// </summary>
    public static Object ParseExchangeData( String ExchStringData, String RootElementName )
    {
      XmlReaderSettings LocalSettings = new XmlReaderSettings() ;
      
      LocalSettings.IgnoreComments = true ;
      LocalSettings.IgnoreProcessingInstructions = true ;
      LocalSettings.IgnoreWhitespace = true ;

      XmlReader FragReader = XmlReader.Create( new StringReader( ExchStringData ), LocalSettings);
      XmlDocument FragDoc = new XmlDocument() ;

      FragDoc.Load( FragReader ) ;

      return UnpackExchangeData( FragDoc, RootElementName ) ;
    }

    /// <summary>
    /// Returns null for a null object; otherwise returns a document with RootElementName as root
    /// and the serialized object as its single child.
    /// </summary>
    public static XmlDocument PackageExchangeData( Object PackageObject, String RootElementName )
    {
      //Do a little null checking

      if ( Object.ReferenceEquals( null, PackageObject ) ) return null ;

      XmlDocument ClassDoc = new XmlDocument();
      XmlElement RootElement = ClassDoc.CreateElement( RootElementName ) ;

      ClassDoc.AppendChild( RootElement ) ;

      StringWriter ClassString = new StringWriter() ;
      XmlWriterSettings ReqSettings = new XmlWriterSettings() ;

      ReqSettings.Indent = false ;
      ReqSettings.NewLineOnAttributes = false ;
      ReqSettings.CheckCharacters = true ;
      ReqSettings.CloseOutput = true ;
      // The declaration is omitted because the serialized object becomes inner XML of another
      // element, where a declaration is not allowed.
      ReqSettings.OmitXmlDeclaration = true ;
      
      XmlWriter ClassWriter = XmlWriter.Create( new XmlTextWriter( ClassString ), ReqSettings ) ;
      XmlSerializer ClassSerializer = new XmlSerializer( PackageObject.GetType() ) ;

      ClassSerializer.Serialize( ClassWriter, PackageObject ) ;

      XmlDocument FragDoc = new XmlDocument() ;

      FragDoc.LoadXml( ClassString.ToString() ) ;

      // The fragment is loaded first so only its document element is copied; copying the raw
      // string would carry writer output that is not part of the element.
      RootElement.InnerXml = FragDoc.DocumentElement.OuterXml ;

      return ClassDoc ;
    }

    /// <summary>
    /// Unlike PackageExchangeData, this keeps the XML declaration because the result is a
    /// standalone document string.
    /// </summary>
    public static String StringExchangeData( Object PackageObject, String RootElementName )
    {
      StringWriter PackageString = new StringWriter() ;
      XmlWriterSettings PackageSettings = new XmlWriterSettings() ;
      
      PackageSettings.Indent = false ;
      PackageSettings.NewLineOnAttributes = false ;
      PackageSettings.CheckCharacters = true ;
      PackageSettings.CloseOutput = true ;
      PackageSettings.OmitXmlDeclaration = false ;

      XmlWriter PackageWriter = XmlWriter.Create( new XmlTextWriter( PackageString ), PackageSettings ) ;

      // A null PackageObject makes PackageExchangeData return null and this call throw.
      PackageExchangeData( PackageObject, RootElementName ).WriteTo( PackageWriter ) ;

      return PackageString.ToString() ;
    }
  }

  //Product "Request(s)" (message(-like) objects sent from client to server
  //Will be primarily essentially private to this namespace

  [Serializable]
  public abstract class ProdReq
  {
    private UInt16 m_ProductID = 0 ;
    private Guid m_ProductInstID = Guid.Empty ;

    protected ProdReq() { }
    protected ProdReq( UInt16 ProdID, Guid ProdInstID )
    {
      m_ProductID = ProdID ;
      m_ProductInstID = ProdInstID ;
    }

    public UInt16 ProductID
    {
      get { return m_ProductID ; }
      set { m_ProductID = value ; }
    }
    public Guid ProductInstID
    {
      get { return m_ProductInstID ; }
      set { m_ProductInstID = value ; }
    }
  }

  //Package for message update request
  //Will be primarily essentially private to this namespace

  [Serializable]
  public class ProdReqMessages : ProdReq
  {
    private UInt16 m_ProductLicLevel = 0 ;

    public ProdReqMessages() { }
    public ProdReqMessages( UInt16 ProdID, Guid ProdInstID, UInt16 ProdLicLevel ) :
      base( ProdID, ProdInstID )
    {
      m_ProductLicLevel = ProdLicLevel;
    }

    public UInt16 ProductLicLevel
    {
      get { return m_ProductLicLevel ; }
      set { m_ProductLicLevel = value ; }
    }
  }

  //Package for trial license request
  //Will be primarily essentially private to this namespace

  [Serializable]
  public class ProdReqTrialLic : ProdReq
  {
    private UInt16 m_ProductVerID = 0 ;
    private String m_ProductVersion = String.Empty ;

    public ProdReqTrialLic() { }
    public ProdReqTrialLic( UInt16 ProdID, Guid ProdInstID, String ProdVerString, UInt16 VersionID ) :
      base( ProdID, ProdInstID )
    {
      m_ProductVersion = ProdVerString;
      m_ProductVerID = VersionID;
    }

    public String ProductVer
    {
      get { return m_ProductVersion ; }
      set { m_ProductVersion = value ; }
    }
    public UInt16 ProductVerID
    {
      get { return m_ProductVerID ; }
      set { m_ProductVerID = value ; }
    }
  }

  //Package for updates request
  //Will be primarily essentially private to this namespace

  [Serializable]
  public class ProdReqUpdates : ProdReq
  {
    private String m_ProductVersion = String.Empty ;

    public ProdReqUpdates() { }
    public ProdReqUpdates( UInt16 ProdID, Guid ProdInstID, String ProdVerString ) :
      base( ProdID, ProdInstID )
    {
      m_ProductVersion = ProdVerString;
    }

    public String ProductVer
    {
      get { return m_ProductVersion ; }
      set { m_ProductVersion = value ; }
    }
  }

  //Package for purchase license request
  //Will be primarily essentially private to this namespace

  [Serializable]
  public class ProdReqRegLicense : ProdReq
  {
    private String m_ProdLicKey = String.Empty ;

    public ProdReqRegLicense() { }
    public ProdReqRegLicense( UInt16 ProdID, Guid ProdInstID, String ProdLicString ) :
      base( ProdID, ProdInstID )
    {
      m_ProdLicKey = ProdLicString;
    }

    public String LicKeyStr
    {
      get { return m_ProdLicKey ; }
      set { m_ProdLicKey = value ; }
    }
  }

  //Package for purchase license confirmation request
  //Will be primarily essentially private to this namespace

  [Serializable]
  public class ProdReqRegConfirm : ProdReq
  {
    private UInt64 m_ConfirmCode = 0 ;
    private UInt32 m_InstallErrCode = 0 ;
    private UInt64 m_InstallTime = 0 ;

    public ProdReqRegConfirm() { }
    public ProdReqRegConfirm( UInt16 ProdID, Guid ProdInstID, UInt64 ConfirmCode ) :
      base( ProdID, ProdInstID )
    {
      m_ConfirmCode = ConfirmCode;
    }

    /// <summary>
    /// Records the install result with the current UTC time in ticks.
    /// </summary>
    public void SetResult( UInt32 ResultCode )
    {
      this.m_InstallTime = (UInt64)DateTime.UtcNow.Ticks;
      this.m_InstallErrCode = ResultCode;
    }

    public UInt64 ConfirmCode
    {
      get { return m_ConfirmCode ; }
      set { m_ConfirmCode = value ; }
    }
    public UInt32 InstallErrCode
    {
      get { return m_InstallErrCode ; }
      set { m_InstallErrCode = value ; }
    }
    public UInt64 InstallTime
    {
      get { return m_InstallTime ; }
      // InstallTime can be set only once while it is still zero, so deserialization cannot
      // overwrite a time SetResult has already recorded.
      set { if (m_InstallTime == 0) { m_InstallTime = value; } }
    }
  }

  //Product "Request(s)" (message(-like) objects sent from client to server
  //Will be primarily essentially private to this namespace

  [Serializable]
  public abstract class ProdVerReq : ProdReq
  {
    /// <summary>
    /// These fields hide the ProdReq fields of the same name; the base fields stay at their
    /// defaults and only these are read and written through this class.
    /// </summary>
    private UInt16 m_ProductID = 0 ;
    private Guid m_ProductInstID = Guid.Empty ;
    private String m_ProductVersion = String.Empty ;

    protected ProdVerReq() { }

    protected ProdVerReq( UInt16 ProdID, Guid ProdInstID, String ProdVerString )
    {
      this.m_ProductID = ProdID ;
      this.m_ProductInstID = ProdInstID ;
      this.m_ProductVersion = ProdVerString ;
    }

    public String ProductVer
    {
      get { return m_ProductVersion ; }
      set { m_ProductVersion = value ; }
    }
    public UInt16 ProductID
    {
      get { return m_ProductID ; }
      set { m_ProductID = value ; }
    }
    public Guid ProductInstID
    {
      get { return m_ProductInstID ; }
      set { m_ProductInstID = value ; }
    }
  }

  //Package for message update request
  //Will be primarily essentially private to this namespace

  [Serializable]
  public class ProdVerReqMessages : ProdVerReq
  {
    private UInt16 m_ProductLicLevel = 0 ;

    public ProdVerReqMessages() { }
    public ProdVerReqMessages( UInt16 ProdID, Guid ProdInstID, String ProdVerString, UInt16 ProdLicLevel ) :
      base( ProdID, ProdInstID, ProdVerString )
    {
      m_ProductLicLevel = ProdLicLevel ;
    }

    public UInt16 ProductLicLevel
    {
      get { return m_ProductLicLevel ; }
      set { m_ProductLicLevel = value ; }
    }
  }

  //Package for trial license request
  //Will be primarily essentially private to this namespace

  [Serializable]
  public class ProdVerReqTrialLic : ProdVerReq
  {
    private UInt16 m_ProductVerID = 0 ;

    public ProdVerReqTrialLic() { }
    public ProdVerReqTrialLic( UInt16 ProdID, Guid ProdInstID,
       String ProdVerString, UInt16 VersionID ) :
       base( ProdID, ProdInstID, ProdVerString )
    {
      m_ProductVerID = VersionID ;
    }

    public UInt16 ProductVerID
    {
      get { return m_ProductVerID ; }
      set { m_ProductVerID = value ; }
    }
  }

  //Package for updates request
  //Will be primarily essentially private to this namespace

  [Serializable]
  public class ProdVerReqUpdates : ProdVerReq
  {
    public ProdVerReqUpdates() { }
    public ProdVerReqUpdates( UInt16 ProdID, Guid ProdInstID, String ProdVerString ) :
      base( ProdID, ProdInstID, ProdVerString )
    { }
  }

  //Package for purchase license request
  //Will be primarily essentially private to this namespace

  [Serializable]
  public class ProdVerReqRegLicense : ProdVerReq
  {
    private String m_ProdLicKey = String.Empty ;

    public ProdVerReqRegLicense() { }
    public ProdVerReqRegLicense( UInt16 ProdID, Guid ProdInstID,
       String ProdVerString, String ProdLicString) :
       base( ProdID, ProdInstID, ProdVerString)
    {
      m_ProdLicKey = ProdLicString;
    }

    public String LicKeyStr
    {
      get { return m_ProdLicKey ; }
      set { m_ProdLicKey = value ; }
    }
  }

  //Package for purchase license confirmation request
  //Will be primarily essentially private to this namespace

  [Serializable]
  public class ProdVerReqRegConfirm : ProdVerReq
  {
    private UInt64 m_ConfirmCode = 0 ;
    private UInt32 m_InstallErrCode = 0 ;
    private UInt64 m_InstallTime = 0 ;

    public ProdVerReqRegConfirm() { }
    public ProdVerReqRegConfirm( UInt16 ProdID, Guid ProdInstID, String ProdVerString, UInt64 ConfirmCode ) :
       base( ProdID, ProdInstID, ProdVerString)
    {
      this.m_ConfirmCode = ConfirmCode;
    }

    public void SetResult( UInt32 ResultCode )
    {
      this.m_InstallTime = (UInt64)DateTime.UtcNow.Ticks;
      this.m_InstallErrCode = ResultCode;
    }

    public UInt64 ConfirmCode
    {
      get { return m_ConfirmCode ; }
      set { m_ConfirmCode = value ; }
    }
    public UInt32 InstallErrCode
    {
      get { return m_InstallErrCode ; }
      set { m_InstallErrCode = value ; }
    }
    public UInt64 InstallTime
    {
      get { return m_InstallTime ; }
      // Same one-time rule as ProdReqRegConfirm: a nonzero InstallTime is kept.
      set { if (m_InstallTime == 0) { m_InstallTime = value; } }
    }
  }

  //Product "responses" - sent from server to client
  //Will be primarily essentially private to the IN namespace

  [Serializable]
  public abstract class ProdReqResp
  {
    private UInt16 m_ProductID = 0 ;
    private Guid m_ProductInstID = Guid.Empty ;

    protected ProdReqResp() { }
    protected ProdReqResp( UInt16 ProdID, Guid ProdInstID )
    {
      m_ProductID = ProdID ;
      m_ProductInstID = ProdInstID ;
    }
    
    public UInt16 ProductID
    {
      get { return m_ProductID ; }
      set { m_ProductID = value ; }
    }
    public Guid ProductInstID
    {
      get { return m_ProductInstID ; }
      set { m_ProductInstID = value ; }
    }
  }

  //Segment of a message object ...
  //.. has to be connected to others to have any real meaning

  [Serializable]
  [XmlInclude(typeof(ProdMsgLink))]
  public class ProdMsgStr
  {
    private String m_String ;

    public ProdMsgStr() { }
    public ProdMsgStr( String Message)
    {
      m_String = Message ;
    }

    public String MsgStr
    {
      get { return m_String ; }
      set { m_String = value ; }
    }
  }

  //A segment that has a link to a resource ...
  //... within a data package to embed within a message object

  [Serializable]
  public class ProdMsgLink : ProdMsgStr
  {
    private String m_Link ;

    public ProdMsgLink() { }
    public ProdMsgLink(String Text, String Link) :
      base(Text)
    {
      m_Link = Link ;
    }

    public String StrLink
    {
      get { return m_Link ; }
      set { m_Link = value ; }
    }
  }

  //Container for message received by client

  [Serializable]
  public class ProdMsg
  {
    //This pairs a bloc of text with (possible) link
    
    private ProdMsgStr[] m_MsgSegments ;

    //Sub-parsing function to convert link expressions bounded by {{}}
    //..into ProdMsgLink objects

    private static ProdMsgLink ParseLink( String LinkString  )
    {
      String SegmentLink = String.Empty;
      String SegmentBase = LinkString;

      //Busted if no link expression

      Int32 LinkStart = LinkString.IndexOf("{{");

      // A "{{" at index 0 is not treated as a link, because the test is greater than zero. Without
      // a complete {{ }} block, the whole string becomes the text and the link is empty.
      if (LinkStart>0)
      {
        Int32 LinkBlockEnd = LinkString.IndexOf("}}", LinkStart);

        if (LinkBlockEnd>=0)
        {
          SegmentBase = LinkString.Substring(0, LinkStart);
          // Example: "Visit{{site}}" gives text "Visit" and link "site".
          SegmentLink = LinkString.Substring(LinkStart+2, LinkBlockEnd-LinkStart-2);
        }
      }

      return new ProdMsgLink(SegmentBase, SegmentLink);
    }

    //Create a message segment array from simple string represententaion
    //Defined with text sections separated by [[ ]] to be converted to links

    private static ProdMsgStr[] ParseSegments( String BaseMsg )
    {
      //Catch no message

      if ( String.IsNullOrEmpty( BaseMsg ) )
      {
        return new ProdMsgStr[0] ;
      }

      //Easy processing - return Segment with single message
      
      Int32 SegmentStart = BaseMsg.IndexOf("[[");

      if (SegmentStart < 0)
      {
        return new ProdMsgStr[] { new ProdMsgStr(BaseMsg) } ;
      }

      Int32 SegmentEnd = BaseMsg.IndexOf("]]", SegmentStart);

      if (SegmentEnd < 0)
      {
        return new ProdMsgStr[] { new ProdMsgStr(BaseMsg) };
      }

      //Target is something more complex - multiple message objects

      List<ProdMsgStr> LocalSegments = new List<ProdMsgStr>();

      //Pick up the first, simple string if present as message

      if (SegmentStart > 0)
      {
        LocalSegments.Add(new ProdMsgStr(BaseMsg.Substring(0, SegmentStart)));
      }

      //Handle the link + text object that appears at the beginning

      LocalSegments.Add((ProdMsgStr)ParseLink(BaseMsg.Substring(SegmentStart + 2, SegmentEnd - SegmentStart - 2)));

      //If there's more string left ...
      //.. recursively parse it, and hang on to the results

      if (SegmentEnd < BaseMsg.Length - 2)
      {
        ProdMsgStr[] RightSegments = ParseSegments(BaseMsg.Substring(SegmentEnd + 2));

        foreach (ProdMsgStr RSeg in RightSegments)
        {
          LocalSegments.Add(RSeg);
        }
      }

      //Return concatenated results of results of everything we've been through

      return LocalSegments.ToArray();
    }

    //Generic class constructors

    public ProdMsg() { }
    public ProdMsg( String BaseMsg)
    {
      m_MsgSegments = ParseSegments(BaseMsg) ;
    }
    public ProdMsg(ProdMsgStr[] MsgSegments)
    {
      m_MsgSegments = MsgSegments ;
    }

    //Access

    public ProdMsgStr[] MsgSegments
    {
      get { return m_MsgSegments ; }
      set { m_MsgSegments = value ; }
    }

  }

  //Package for message response from service for "standard" messages
  //Will be primarily essentially private to this namespace

  [Serializable]
  public class ProdRespMessages : ProdReqResp
  {
    private ProdMsg[] m_ProdMsgs ;

    public ProdRespMessages() { }
    public ProdRespMessages( UInt16 ProdID, Guid ProdInstID, ProdMsg[] ProdMsgs) :
      base( ProdID, ProdInstID)
    {
      m_ProdMsgs = ProdMsgs ;
    }

    public ProdMsg[] Messages
    {
      get { return m_ProdMsgs ; }
      set { m_ProdMsgs = value ; }
    }
  }

  //Package for trial license response from service
  //Will be primarily essentially private to this namespace

  public class ProdRespTrialLic : ProdReqResp
  {
    private String m_LicKey ;

    public ProdRespTrialLic() { }
    public ProdRespTrialLic(UInt16 ProdID, Guid ProdInstID, String LicKey) :
      base( ProdID, ProdInstID )
    {
      m_LicKey = LicKey ;
    }

    public String LicKey
    {
      get { return m_LicKey; }
      set { m_LicKey = value; }
    }
  }

  //Package for updates response from service
  //Will be primarily essentially private to this namespace

  [Serializable]
  public class ProdRespUpdates : ProdReqResp
  {
    private ProdMsg m_ProdUpdateMsg ;

    public ProdRespUpdates() { }
    public ProdRespUpdates( UInt16 ProdID, Guid ProdInstID, ProdMsg ProdUpdateMsg) :
       base( ProdID, ProdInstID )
    {
      m_ProdUpdateMsg = ProdUpdateMsg ;
    }

    public ProdMsg ProdUpdateMsg
    {
      get { return m_ProdUpdateMsg ; }
      set { m_ProdUpdateMsg = value ; }
    }
  }

  //Package for purchase license response from service
  //Will be primarily essentially private to this namespace

  [Serializable]
  public class ProdRespLicReg : ProdReqResp
  {
    private UInt32 m_RegistrationCount ;
    private UInt64 m_ConfirmationID ;
    private String m_ProdRegMsg = String.Empty ;
    private String m_ProdRegActivation = String.Empty ;
    /// <summary>
    /// A RegTime that is never set defaults to the UTC time the object was created. RegisterTime
    /// and ProdRegTime both read and write this same field.
    /// </summary>
    private DateTime m_RegTime = DateTime.UtcNow ;

    public ProdRespLicReg() { }
    public ProdRespLicReg( UInt16 ProdID, Guid ProdInstID,
       String ProdRegMsg, UInt32 RegCount, DateTime RegTime, UInt64 ConfirmID,
       String ProdRegActivate) :
      base( ProdID, ProdInstID )
    {
      m_ProdRegMsg = ProdRegMsg ;
      m_RegistrationCount = RegCount ;
      m_RegTime = RegTime ;
      m_ConfirmationID = ConfirmID ;
      this.m_ProdRegActivation = ProdRegActivate ;
    }

    //Aliases for local members

    public DateTime RegisterTime
    {
      get { return m_RegTime ; }
      set { m_RegTime = value ; }
    }
    public UInt64 ConfirmID
    {
      get { return m_ConfirmationID ; }
      set { m_ConfirmationID = value ; }
    }
    public String ProdRegMsg
    {
      get { return m_ProdRegMsg ; }
      set { m_ProdRegMsg = value ; }
    }
    public String ProdRegActivation
    {
      get { return this.m_ProdRegActivation; }
      set { this.m_ProdRegActivation = value; }
    }

    public DateTime ProdRegTime
    {
      get { return m_RegTime ; }
      set { m_RegTime = value ; }
    }
    public UInt32 ProdRegCount
    {
      get { return m_RegistrationCount ; }
      set { m_RegistrationCount = value ; }
    }
  }

  //Package for purchase license confirm response from service
  //Will be primarily essentially private to this namespace

  [Serializable]
  public class ProdRespLicRegConfirm : ProdReqResp
  {
    private Boolean m_Confirmed ;
    private String m_ProdConfirmMsg = String.Empty;
    private DateTime m_RegTime = DateTime.UtcNow ;

    public ProdRespLicRegConfirm() { }
    public ProdRespLicRegConfirm( UInt16 ProdID, Guid ProdInstID,
       String ProdConfirmMsg, Boolean Confirmed ) :
      base( ProdID, ProdInstID )
    {
      m_ProdConfirmMsg = ProdConfirmMsg ;
      m_Confirmed = Confirmed ;
    }

    public Boolean Confirmed
    {
      get { return m_Confirmed ; }
      set { m_Confirmed = value ; }
    }
    public String ProdConfirmMsg
    {
      get { return m_ProdConfirmMsg ; }
      set { m_ProdConfirmMsg = value ; }
    }
  }
}
