/*
 * Holds the account values that every server call needs (Kdnr, Mandant, Authkey, RequestApi, Port)
 * and turns them into either multipart form fields or a request XML document. The five-argument
 * constructor takes these values directly. The parameterless one reads them from Einstellung,
 * writes back a default Mandant of "1" when none is stored, and also creates an HttpClient. In
 * both constructors Key is derived from Kdnr with GetMd5Hash, so a blank customer number leaves
 * Key unset.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace PrisaRo.Data.HttpHandling {
  public sealed class RequestHandling {
    private readonly HttpClient Client;

    public string Kdnr { get; set; }
    public string Mandant { get; set; }
    public string Authkey { get; set; }
    public string RequestApi { get; set; }
    public string Key { get; set; }
    public string Port { get; set; }

    public RequestHandling(
      string kdnr,
      string mandant,
      string authKey,
      string requestApi,
      string port
      ) {
      Kdnr = kdnr;
      Mandant = mandant;
      Authkey = authKey;
      RequestApi = requestApi;
      Port = port;

      // kdnr must not be null here, because Trim is called on it. A whitespace-only number leaves
      // Key null.
      if (Kdnr.Trim() != "") {
        // The MD5 hex string has 32 characters, and only the first ten are kept as the API key.
        Key = GetMd5Hash(Kdnr).Substring(0, 10);
      }
    }

    public RequestHandling() {
      Client = new HttpClient();
      // The twelve-second timeout and the client itself are set up only in the parameterless
      // constructor.
      Client.Timeout = new TimeSpan(0, 0, 12);

      Client.DefaultRequestHeaders.ConnectionClose = false;

      Kdnr = Einstellung.Lesen(Einstellung.Keys.Kdnr);
      Mandant = Einstellung.Lesen(Einstellung.Keys.Mandant);
      // A missing Mandant is stored as "1", so later reads from the settings return the same
      // value.
      if (Mandant == "") {
        Einstellung.Schreiben(Einstellung.Keys.Mandant, "1");
        Mandant = "1";
      }

      if (Kdnr.Trim() != "") {
        Key = GetMd5Hash(Kdnr).Substring(0, 10);
      }
      Authkey = Einstellung.Lesen(Einstellung.Keys.Authkey);
      RequestApi = Einstellung.Lesen(Einstellung.Keys.AnfrageDomain);
      Port = Einstellung.Lesen(Einstellung.Keys.AnfragePort);
    }

    /// <summary>
    /// Adds the account values as form fields under the names the server reads. Key is sent as
    /// request_api_key.
    /// </summary>
    public void AddRequestContent(MultipartFormDataContent content) {
      content.Add(new StringContent(Kdnr), "kdnr");
      content.Add(new StringContent(Mandant), "mandant");
      content.Add(new StringContent(RequestApi), "request_api");
      content.Add(new StringContent(Key), "request_api_key");
      content.Add(new StringContent(Port), "port");
      content.Add(new StringContent(Authkey), "authkey");
    }

    public XmlDocument GetRequestXml(
      Requests request,
      System.Collections.Generic.IDictionary<string, string> dataDict = null) {

      var xmlDoc = new XmlDocument();
      // The template's mand value of 1 is always overwritten by Mandant on the next lines, and
      // apiv is fixed to "2".
      xmlDoc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><prisaro><kdnr/><auth/><request/><mand>1</mand><data/><apiv></apiv></prisaro>");

      xmlDoc.SelectSingleNode("prisaro/kdnr").InnerXml = Kdnr;
      xmlDoc.SelectSingleNode("prisaro/mand").InnerXml = Mandant;
      xmlDoc.SelectSingleNode("prisaro/auth").InnerXml = Authkey;
      xmlDoc.SelectSingleNode("prisaro/apiv").InnerXml = "2";
      // The request element holds the enum member's name, e.g. Requests.foto_upload becomes
      // "foto_upload".
      xmlDoc.SelectSingleNode("prisaro/request").InnerXml = System.Enum.GetName(request.GetType(), request);

      // Without a dictionary, the document is returned with an empty data element.
      if (dataDict == null) {
        return xmlDoc;
      }
      var data = xmlDoc.SelectSingleNode("prisaro/data");

      foreach (var keyValue in dataDict) {
        // Each key becomes an element name, so it must be a valid XML name or CreateElement
        // throws. Each value is HTML-encoded before being set as InnerXml, so "a<b" is stored as
        // the text "a<b".
        data.AppendChild(xmlDoc.CreateElement(keyValue.Key)).InnerXml = System.Web.HttpUtility.HtmlEncode(keyValue.Value);
      }

      return xmlDoc;
    }

    /// <summary>
    /// Returns the 32-character lowercase hex MD5 of the string, or an empty string for empty
    /// input.
    /// </summary>
    public static string GetMd5Hash(string baseString) {
      if (baseString == "") {
        return "";
      }

      // convert to utf8-encoded byte array
      Byte[] result = new Byte[baseString.Length];
      Encoding.UTF8.GetEncoder().GetBytes(baseString.ToCharArray(), 0, baseString.Length, result, 0, true);

      // hash the byte array
      var md5Provider = new MD5CryptoServiceProvider();
      byte[] hashedBytes = md5Provider.ComputeHash(result);

      StringBuilder builder = new StringBuilder();
      // Each byte becomes two lowercase hex digits, e.g. 10 becomes "0a".
      for (int i = 0; i < hashedBytes.Length; i++) {
        builder.Append(hashedBytes[i].ToString("x2"));
      }
      return builder.ToString();
    }
  }
}
