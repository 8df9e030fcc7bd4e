/*
 * Defines the payloads of a batch file exchange, each a public class with a public parameterless
 * constructor and read/write properties so XmlSerializer can round-trip it, as SvcExchgXML does
 * when it maps an element name such as FileReqBatch to its type. Requests derive from FileReq and
 * replies from FileReqResp. The types hold data only and keep no shared state.
 */
using System;

namespace com.belrenex.web.comm.svc.common
{
  /// <summary>
  /// Abstract base with only a protected constructor, so only derived request types such as
  /// FileReqBatch can be created.
  /// </summary>
  [Serializable]
  public abstract class FileReq
  {
    protected FileReq() { }
  }

  [Serializable]
  public abstract class FileReqResp
  {
    protected FileReqResp() { }
  }

  [Serializable]
  public class FileReqBatch : FileReq
  {
    private FileSvcBatchType m_BatchType ;
    /// <summary>
    /// Defaults to empty arrays, so an instance made through the parameterless constructor
    /// serializes empty lists rather than null.
    /// </summary>
    private String[] m_FileNames = new String[0] ;
    private Int64[] m_FileLengths = new Int64[0] ;
    private Int32[] m_FileTypes = new Int32[0] ;
    private Int64[] m_FileTimes = new Int64[0] ;

    public FileReqBatch() { }
    /// <summary>
    /// Stores the caller's array references as given and does not check them: a null argument
    /// replaces the empty default, and the code never requires the four arrays to have equal
    /// lengths.
    /// </summary>
    public FileReqBatch( FileSvcBatchType BatchType, String[] FileNames, Int64[] Lengths,
       Int32[] Types, Int64[] FileTimes )
    {
      m_BatchType = BatchType ;
      m_FileNames = FileNames ;
      m_FileLengths = Lengths ;
      m_FileTypes = Types ;
      m_FileTimes = FileTimes ;
    }

    public FileSvcBatchType BatchType
    {
      get { return m_BatchType ; }
      set { m_BatchType = value ; }
    }
    public String[] FileNames
    {
      get { return m_FileNames ; }
      set { m_FileNames = value ; }
    }
    public Int64[] FileLengths
    {
      get { return m_FileLengths ; }
      set { m_FileLengths = value ; }
    }
    public Int32[] FileTypes
    {
      get { return m_FileTypes ; }
      set { m_FileTypes = value ; }
    }
    public Int64[] FileTimes
    {
      get { return m_FileTimes ; }
      set { m_FileTimes = value ; }
    }
  }

  [Serializable]
  public class FileReqBatchResp : FileReqResp
  {
    private Int64 m_BatchID ;
    private String[] m_ValidFileNames = new String[0] ;
    private Int64[] m_FileIDs = new Int64[0] ;
    /// <summary>
    /// Starts as Guid.Empty, so a reply built without the full constructor carries the all-zero
    /// Guid.
    /// </summary>
    private Guid m_BatchInstID = Guid.Empty ;

    public FileReqBatchResp() { }
    public FileReqBatchResp( Int64 BatchID, Guid BatchInstID, String[] ValidFileNames,
       Int64[] FileIDs )
    {
      m_BatchID = BatchID ;
      m_ValidFileNames = ValidFileNames ;
      m_FileIDs = FileIDs ;
      m_BatchInstID = BatchInstID ;
    }

    public Guid BatchInstID
    {
      get { return m_BatchInstID ; }
      set { m_BatchInstID = value ; }
    }
    public Int64 BatchID
    {
      get { return m_BatchID ; }
      set { m_BatchID = value ; }
    }
    public String[] ValidFileNames
    {
      get { return m_ValidFileNames ; }
      set { m_ValidFileNames = value ; }
    }
    public Int64[] FileIDs
    {
      get { return m_FileIDs ; }
      set { m_FileIDs = value ; }
    }
  }

  [Serializable]
  public class FileReqFilePrep : FileReq
  {
    private Int64 m_BatchInstID = 0 ;
    private Int64 m_LoadID = 0 ;
    /// <summary>
    /// Both identifier types are the reverse of FileReqBatchResp: here BatchInstID is Int64 and
    /// BatchID is Guid.
    /// </summary>
    private Guid m_BatchID = Guid.Empty ;
    private String m_FileName = String.Empty ;

    public FileReqFilePrep() { }
    /// <summary>
    /// Parameter order differs from FileReqBatchResp's constructor: the Int64 comes first, then the
    /// Guid, the name and LoadID.
    /// </summary>
    public FileReqFilePrep( Int64 BatchInstID, Guid BatchID, String FileName, Int64 LoadID )
    {
      m_BatchInstID = BatchInstID ;
      m_BatchID = BatchID ;
      m_FileName = FileName ;
      m_LoadID = LoadID ;
    }

    public Int64 LoadID
    {
      get { return m_LoadID ; }
      set { m_LoadID = value ; }
    }
    public Int64 BatchInstID
    {
      get { return m_BatchInstID ; }
      set { m_BatchInstID = value ; }
    }
    public Guid BatchID
    {
      get { return m_BatchID ; }
      set { m_BatchID = value ; }
    }
    public String FileName
    {
      get { return m_FileName ; }
      set { m_FileName = value ; }
    }
  }

  [Serializable]
  public class FileReqFilePrepResp : FileReqResp
  {
    private Int32 m_LoadSequence ;
    private Int32 m_SequenceCount ;
    private Int32 m_IntervalSize ;

    public FileReqFilePrepResp() { }
    /// <summary>
    /// Arguments arrive as InitLoadSequence, IntervalSize, SequenceCount, which is not the order in
    /// which the fields are declared, so positional callers must follow this signature.
    /// </summary>
    public FileReqFilePrepResp( Int32 InitLoadSequence, Int32 IntervalSize, Int32 SequenceCount )
    {
      m_LoadSequence = InitLoadSequence ;
      m_IntervalSize = IntervalSize ;
      m_SequenceCount = SequenceCount ;
    }

    /// <summary>
    /// Backed by m_LoadSequence; the serialized element takes the property name, not the field
    /// name.
    /// </summary>
    public Int32 InitLoadSequence
    {
      get { return m_LoadSequence ; }
      set { m_LoadSequence = value ; }
    }
    public Int32 IntervalSize
    {
      get { return m_IntervalSize ; }
      set { m_IntervalSize = value ; }
    }
    public Int32 SequenceCount
    {
      get { return m_SequenceCount ; }
      set { m_SequenceCount = value ; }
    }
  }
}
