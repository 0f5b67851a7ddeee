/*
 * Label renderer that catches any exception thrown during layout instead of letting it escape. It
 * reports the label text and the message through Tools.OnlineLog as event LabelMaxLinesBug.
 * lastSubmitDate is static, so all labels share one limit of one report per 60 minutes.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Util;
using Xamarin.Forms.Platform.Android;

namespace PrisaRo.Droid
{
    public class LabelRenderer : Xamarin.Forms.Platform.Android.LabelRenderer
    {
        private const int submitIntervalMinutes = 60;

        private static DateTime lastSubmitDate = DateTime.MinValue;

        public LabelRenderer(Context context) : base(context)
        {
        }

        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            try
            {
                base.OnLayout(changed, left, top, right, bottom);
            }
            catch (Exception exc)
            {
                // Because lastSubmitDate starts at MinValue, the first error always reports. For
                // example, errors at 10:00, 10:30 and 11:00 send reports at 10:00 and 11:00 only.
                if ((DateTime.Now - lastSubmitDate).TotalMinutes >= submitIntervalMinutes)
                {
                    string eventName = "LabelMaxLinesBug";
                    Dictionary<string, string> dict = new Dictionary<string, string>();
                    dict.Add("LabelText", Control?.Text ?? "");

                    dict.Add("Exc", exc.Message);

                    Tools.OnlineLog(eventName, dict, true);

                    lastSubmitDate = DateTime.Now;
                }
            }
        }
    }
}
