/*
 * Integer resource ids for the Android project, grouped by resource kind in nested static classes,
 * so code names them as Resource.Layout.toolbar, Resource.Id.toolbar and so on. The same name can
 * sit under two kinds with different values, as toolbar does under Layout and Id, so the kind has
 * to match the lookup that receives the id.
 */
namespace PrisaRo.Droid
{
    // The resource ids of Resources/ (what aapt would write into Resource.designer.cs).
    public partial class Resource
    {
        public static class Layout
        {
            public const int mytablayout = 0x7f0c0001;
            public const int toolbar = 0x7f0c0002;
            public const int upload_progress_page = 0x7f0c0003;
        }

        public static class Id
        {
            public const int indicator = 0x7f080001;
            public const int popup_image = 0x7f080002;
            public const int popup_message = 0x7f080003;
            public const int sliding_tabs = 0x7f080004;
            public const int toolbar = 0x7f080005;
        }

        public static class Drawable
        {
            public const int done = 0x7f070001;
            public const int downloading = 0x7f070002;
            public const int entry_line = 0x7f070003;
            public const int ic_launcher = 0x7f070004;
            public const int ic_launcher_round = 0x7f070005;
            public const int ic_progress_01 = 0x7f070006;
            public const int ic_progress_02 = 0x7f070007;
            public const int ic_progress_03 = 0x7f070008;
            public const int ic_progress_04 = 0x7f070009;
            public const int ic_progress_05 = 0x7f07000a;
            public const int ic_progress_06 = 0x7f07000b;
            public const int ic_progress_07 = 0x7f07000c;
            public const int ic_progress_08 = 0x7f07000d;
            public const int ic_progress_09 = 0x7f07000e;
            public const int ic_progress_10 = 0x7f07000f;
            public const int ic_progress_11 = 0x7f070010;
            public const int ic_progress_12 = 0x7f070011;
            public const int transparent = 0x7f070012;
        }

        public static class Styleable
        {
            /// <summary>
            /// A styleable entry is an array of attribute ids, with one element here, because
            /// Android's styled-attribute lookups take an array rather than a single id.
            /// </summary>
            public static readonly int[] ActivityIndicatorView = { 0x7f030001 };
        }
    }
}
