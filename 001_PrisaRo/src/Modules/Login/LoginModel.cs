/*
 * Logs a user in and stores who logged in. LoginModel.Update casts its argument to LoginParameters
 * and builds a form with the ID, password, stored device number and name, and app version and
 * build. It sends this form with the customer number through the shared RequestHandler. An empty
 * result means success: Kdnr and Identnr are then saved and base data is imported from that same
 * response. Otherwise the error text is returned. AutofillEffect is a routing effect that gives a
 * view an AutofillContentType.
 */
using PrisaRo.Data;
using PrisaRo.Modules.ModuleSelection;
using PrisaRo.Modules.ModuleTemplate;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using PrisaRo.Dependencies;
using Xamarin.Essentials;
using Xamarin.Forms.Xaml;
using System;

namespace PrisaRo.Modules.Login
{
    public class AutofillEffect : RoutingEffect
    {
        public AutofillContentType Type { get; set; }

        // the Android head registers its effect with EffectName as both group and name
        public const string EffectName = "LoginAutofill";

        /// <summary>
        /// Xamarin.Forms resolves a RoutingEffect by its "group.name" id, which here is
        /// "LoginAutofill.LoginAutofill".
        /// </summary>
        public AutofillEffect() : base(EffectName + "." + EffectName)
        {

        }
    }
    public class LoginModel : BaseModel
    {
        public LoginModel(string previousPageTitle) : base(previousPageTitle)
        {
            PageTitle = "Login";
        }

        /// <summary>
        /// Returns "" on success or the handler's error text. The cast throws InvalidCastException
        /// for any other UpdateParameters subtype.
        /// </summary>
        public override async Task<string> Update(UpdateParameters updateParameters)
        {
            LoginParameters loginParameters = (LoginParameters) updateParameters;
            IDictionary<string, string> requestParameters = new Dictionary<string, string>()
            {
                { "persnr",     loginParameters.Identnr },
                { "pw",         loginParameters.Password },
                { "geraetnr",   Einstellung.Lesen(Einstellung.Keys.Geraetnr) },
                { "geraetname", Einstellung.Lesen(Einstellung.Keys.Geraetname) },
                { "softwareversion", String.Format("{0} ({1})"
                    , DependencyService.Get<IAppVersion>().GetAppVersion()
                    , DependencyService.Get<IAppVersion>().GetAppBuild())
                }
            };

            // The length check keeps Substring(0, 5) from throwing on short numbers. The extra
            // "entwickler" field is sent only when the first five characters equal one of the
            // three listed values.
            if (loginParameters.Kdnr.Length >= 5 && (loginParameters.Kdnr.Substring(0,5) == "35837" || loginParameters.Kdnr.Substring(0, 5) == "35275" || loginParameters.Kdnr.Substring(0, 5) == "31337"))
            {
                requestParameters.Add("entwickler", "42");
            }
            string error = await RequestHandler.Instance.SendAuthorizeAndValidateResponse(loginParameters.Kdnr, requestParameters);
            if (error != "")
            {
                return error;
            }
            else
            {
                // Only the customer and ident numbers are written to settings, not the password.
                Einstellung.Schreiben(new Dictionary<Einstellung.Keys.Key, string>()
                {
                    { Einstellung.Keys.Kdnr,        loginParameters.Kdnr },
                    { Einstellung.Keys.Identnr,     loginParameters.Identnr }
                });
                // ResponseXml still holds the login response here, so the import must run before
                // any other request goes through RequestHandler.Instance.
                ModuleSelectionModel.ImportGrunddaten(RequestHandler.Instance.ResponseXml);
                return "";
            }
        }


        public class LoginParameters : BaseModel.UpdateParameters
        {
            public string Kdnr { get; set; }
            public string Identnr { get; set; }
            public string Password { get; set; }
        }
    }
}
