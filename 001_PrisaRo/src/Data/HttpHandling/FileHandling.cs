/*
 * Posts a multipart upload to the file API and turns the server's XML reply into a single string:
 * empty on success, otherwise an error message. The constructor keeps the RequestHandling whose
 * account fields Send adds to every post, and sets up one HttpClient reused by later calls. Send
 * adds those fields and the request XML, posts them, checks the HTTP status, parses the reply and
 * reads prisaro/header/error. Every exception is caught and turned into a German message, so
 * callers check the returned string instead of catching.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Xml;

namespace PrisaRo.Data.HttpHandling {

  public sealed class FileHandling {
    #region Constants

    private readonly HttpClient Client;
    public readonly RequestHandling RequestHandler;
    public XmlDocument ResponseXml { get; private set; }

    #endregion Constants

    public FileHandling(RequestHandling requestHandler) {
      RequestHandler = requestHandler;
      Client = new HttpClient();
      // The three-minute limit covers the whole post, including the multipart body. When it runs
      // out, HttpClient throws TaskCanceledException, which ends up in Send's general catch.
      Client.Timeout = new TimeSpan(0, 3, 0);

      // Keeps the connection alive so later posts through the same client can reuse it.
      Client.DefaultRequestHeaders.ConnectionClose = false;
    }

    // also uses v2 of the api, properties kdNr etc. have to be set before calling this
    public async Task<String> Send(MultipartFormDataContent content, XmlDocument requestXml) {
      try {
        // Adds the six account fields from RequestHandler ahead of the "xml" part. Those
        // properties must already hold values when Send is called.
        RequestHandler.AddRequestContent(content);
        content.Add(new StringContent(requestXml.InnerXml), "xml");

        HttpResponseMessage responseMessage = await Client.PostAsync(HttpHandler.FilesApi + "app_upload_api.php", content);
        string statusCode = responseMessage.StatusCode.ToString();
        // A non-2xx status throws HttpRequestException here, so the caller gets the
        // connection-error message rather than a parsed reply.
        responseMessage.EnsureSuccessStatusCode();

        string responseString = await responseMessage.Content.ReadAsStringAsync();

        ResponseXml = new XmlDocument();
        ResponseXml.LoadXml(responseString);
        XmlNode header = ResponseXml.SelectSingleNode("prisaro/header");
        XmlNode error = header.SelectSingleNode("error");
        // Only StatusCodes.Ok counts as success. Any other code returns the errortext plus the
        // code, e.g. error "X" with errortext "Y" gives "Y (X)".
        switch (error.InnerText) {
          case StatusCodes.Ok:
          return "";
          case StatusCodes.FileApiError:
          default:
          string errorText = header.SelectSingleNode("errortext").InnerText;
          return errorText + " (" + error.InnerText + ")";
        }
      } catch (UnauthorizedAccessException ex) {
        return "Zugriffsverletzung beim Upload: " + ex.Message;
      } catch (HttpRequestException ex) {
        return "Fehler beim Verbinden mit dem Datei-Server: " + ex.Message;
      } catch (XmlException ex) {
        return "Invalide Daten empfangen: " + ex.Message;
      } catch (Exception ex) {
        return "Fehler beim Upload: " + ex.Message;
      }
    }
  }
}
