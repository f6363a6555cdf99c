/*
 * Pairs a file name with client and server inclusion flags; both flags start true unless the
 * three-argument constructor sets them, and all three stay settable.
 */
namespace FensaFen.DevTools.DeploymentTester
{
  public class FileNameInfo
  {

    public FileNameInfo(string pFileName)
    {
      mFileName = pFileName;
      mIncludeOnClient = true;
      mIncludeOnServer = true;
    }

    /// <summary>
    /// Lets either flag start false; for example (name, true, false) marks the file for the client
    /// only.
    /// </summary>
    public FileNameInfo(string pFileName, bool pIncludeOnClient, bool pIncludeOnServer)
    {
      mFileName = pFileName;
      mIncludeOnClient = pIncludeOnClient;
      mIncludeOnServer = pIncludeOnServer;
    }

    private string mFileName;
    private bool mIncludeOnServer;
    private bool mIncludeOnClient;

    public string FileName
    {
      get { return mFileName; }
      set { mFileName = value; }
    }

    public bool IncludeOnServer
    {
      get { return mIncludeOnServer; }
      set { mIncludeOnServer = value; }
    }

    public bool IncludeOnClient
    {
      get { return mIncludeOnClient; }
      set { mIncludeOnClient = value; }
    }

  }
}
