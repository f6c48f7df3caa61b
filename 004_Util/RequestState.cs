/*
 * Holds the pieces of one asynchronous HTTP exchange, which are the thread, request, response and
 * response stream. It also holds a 1024-byte read buffer and a memory stream for collecting data.
 * The constructor allocates both buffers.
 */
using System.Threading;
using System.Net;
using System.IO;

namespace MineRex
{
  public class RequestState
  {
    #region MAIN_ATTRIBUTES
    public Thread Thread;
    #endregion

    #region MY_OTHER_ATTRIBUTES
    private const int BUFFER_SIZE = 1024;
    public MemoryStream requestData;
    public byte[] BufferRead;
    public HttpWebRequest request;
    public HttpWebResponse response;
    public Stream streamResponse;

    #endregion

    #region MY_CONSTRUCTOR
    public RequestState()
    {
      BufferRead = new byte[BUFFER_SIZE];
      requestData = new MemoryStream();
      request = null;
      streamResponse = null;
    }
    #endregion
  }
}
