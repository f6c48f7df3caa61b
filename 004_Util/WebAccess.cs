using System;
using System.Net;
using System.Threading;

namespace MineRex
{
  public class HttpWebRequest_BeginGetResponse
  {
    private Thread _thread = null;
    private AsyncCallback _callback = null;
    private string _url = null;

    public HttpWebRequest_BeginGetResponse()
    { }

    /// <summary>
    /// The thread reads _callback and _url only when it runs.
    /// </summary>
    public void StartRequest(AsyncCallback callback, string url)
    {
      try
      {
        _callback = callback;
        _url = url;


        // Creates a new thread identifyied to the DoRequest method     
        _thread = new Thread(new ThreadStart(DoRequest));

        // A background process doesn't block the application shutdown
        _thread.IsBackground = true;
        // Start the thread
        _thread.Start();
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Runs on the background thread; the callback receives state as AsyncState, holding the
    /// request for EndGetResponse.
    /// </summary>
    private void DoRequest()
    {
      HttpWebRequest webRequest = null;
      RequestState state = null;

      try
      {
        // A non-HTTP URL such as ftp makes this cast fail into the catch below.
        webRequest = (HttpWebRequest)System.Net.WebRequest.Create(_url);

        webRequest.Method = "GET";

        state = new RequestState();
        // Completes the informations on the request     
        // Keeps the thread identified to the request to be used when the response will be received 
        state.Thread = Thread.CurrentThread;

        // Keeps the HTTP Request to be utilized when the response will be receive
        state.request = webRequest;

        // Indicates the method to be invoked in from of the response.        
        webRequest.BeginGetResponse(_callback, state);
      }
      catch (Exception)
      {
        // state.Thread is this thread, so Abort ends it; failures before state exists just return.
        if (state != null && state.Thread != null)
          state.Thread.Abort();  // Interrupts the request

      }
    }

  }

}
