namespace MitaRix.Util
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class HDASSID
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal HDASSID()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new global::System.Resources.ResourceManager("MitaRix.Util.HDASSID", typeof(HDASSID).Assembly);
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string _0A11 { get { return ResourceManager.GetString("0A11", resourceCulture); } }
        internal static string _0A12 { get { return ResourceManager.GetString("0A12", resourceCulture); } }
        internal static string _0A23 { get { return ResourceManager.GetString("0A23", resourceCulture); } }
        internal static string _0A24 { get { return ResourceManager.GetString("0A24", resourceCulture); } }
        internal static string _0A25 { get { return ResourceManager.GetString("0A25", resourceCulture); } }
        internal static string _0A29 { get { return ResourceManager.GetString("0A29", resourceCulture); } }
        internal static string _0A2A { get { return ResourceManager.GetString("0A2A", resourceCulture); } }
        internal static string _0A2B { get { return ResourceManager.GetString("0A2B", resourceCulture); } }
        internal static string _0ACF { get { return ResourceManager.GetString("0ACF", resourceCulture); } }
        internal static string _0AD0 { get { return ResourceManager.GetString("0AD0", resourceCulture); } }
        internal static string _0AD1 { get { return ResourceManager.GetString("0AD1", resourceCulture); } }
        internal static string _0AD2 { get { return ResourceManager.GetString("0AD2", resourceCulture); } }
        internal static string _0AD3 { get { return ResourceManager.GetString("0AD3", resourceCulture); } }
        internal static string _0AD9 { get { return ResourceManager.GetString("0AD9", resourceCulture); } }
        internal static string _0ADA { get { return ResourceManager.GetString("0ADA", resourceCulture); } }
        internal static string _0ADB { get { return ResourceManager.GetString("0ADB", resourceCulture); } }
        internal static string _0ADC { get { return ResourceManager.GetString("0ADC", resourceCulture); } }
        internal static string _0ADF { get { return ResourceManager.GetString("0ADF", resourceCulture); } }
        internal static string _0AE0 { get { return ResourceManager.GetString("0AE0", resourceCulture); } }
        internal static string _0AE1 { get { return ResourceManager.GetString("0AE1", resourceCulture); } }
        internal static string _0AE2 { get { return ResourceManager.GetString("0AE2", resourceCulture); } }
        internal static string _0AE9 { get { return ResourceManager.GetString("0AE9", resourceCulture); } }
        internal static string _0AEA { get { return ResourceManager.GetString("0AEA", resourceCulture); } }
        internal static string _0AEB { get { return ResourceManager.GetString("0AEB", resourceCulture); } }
        internal static string _0AEC { get { return ResourceManager.GetString("0AEC", resourceCulture); } }
        internal static string _0AED { get { return ResourceManager.GetString("0AED", resourceCulture); } }
        internal static string _0AEE { get { return ResourceManager.GetString("0AEE", resourceCulture); } }
        internal static string _0AEF { get { return ResourceManager.GetString("0AEF", resourceCulture); } }
        internal static string _0AF0 { get { return ResourceManager.GetString("0AF0", resourceCulture); } }
        internal static string _0AF4 { get { return ResourceManager.GetString("0AF4", resourceCulture); } }
        internal static string _0AF5 { get { return ResourceManager.GetString("0AF5", resourceCulture); } }
        internal static string _0B1C { get { return ResourceManager.GetString("0B1C", resourceCulture); } }
        internal static string _0B1D { get { return ResourceManager.GetString("0B1D", resourceCulture); } }
        internal static string _0B1E { get { return ResourceManager.GetString("0B1E", resourceCulture); } }
        internal static string _0B1F { get { return ResourceManager.GetString("0B1F", resourceCulture); } }
        internal static string _0B30 { get { return ResourceManager.GetString("0B30", resourceCulture); } }
        internal static string _0B31 { get { return ResourceManager.GetString("0B31", resourceCulture); } }
        internal static string _0B32 { get { return ResourceManager.GetString("0B32", resourceCulture); } }
        internal static string _0B33 { get { return ResourceManager.GetString("0B33", resourceCulture); } }
        internal static string _0B92 { get { return ResourceManager.GetString("0B92", resourceCulture); } }
        internal static string _0B93 { get { return ResourceManager.GetString("0B93", resourceCulture); } }
        internal static string _0B94 { get { return ResourceManager.GetString("0B94", resourceCulture); } }
        internal static string _0B95 { get { return ResourceManager.GetString("0B95", resourceCulture); } }
        internal static string _0B96 { get { return ResourceManager.GetString("0B96", resourceCulture); } }
        internal static string _0B97 { get { return ResourceManager.GetString("0B97", resourceCulture); } }
        internal static string _0BA5 { get { return ResourceManager.GetString("0BA5", resourceCulture); } }
        internal static string _0BA6 { get { return ResourceManager.GetString("0BA6", resourceCulture); } }
        internal static string _0BA8 { get { return ResourceManager.GetString("0BA8", resourceCulture); } }
        internal static string _0BAA { get { return ResourceManager.GetString("0BAA", resourceCulture); } }
        internal static string _0BAE { get { return ResourceManager.GetString("0BAE", resourceCulture); } }
        internal static string _0BB2 { get { return ResourceManager.GetString("0BB2", resourceCulture); } }
        internal static string _0BB3 { get { return ResourceManager.GetString("0BB3", resourceCulture); } }
        internal static string _0BB4 { get { return ResourceManager.GetString("0BB4", resourceCulture); } }
        internal static string _0BB5 { get { return ResourceManager.GetString("0BB5", resourceCulture); } }
        internal static string _0BB6 { get { return ResourceManager.GetString("0BB6", resourceCulture); } }
        internal static string _0BB8 { get { return ResourceManager.GetString("0BB8", resourceCulture); } }
        internal static string _0BB9 { get { return ResourceManager.GetString("0BB9", resourceCulture); } }
        internal static string _0BBA { get { return ResourceManager.GetString("0BBA", resourceCulture); } }
        internal static string _0BBB { get { return ResourceManager.GetString("0BBB", resourceCulture); } }
        internal static string _0BBC { get { return ResourceManager.GetString("0BBC", resourceCulture); } }
        internal static string _0BBD { get { return ResourceManager.GetString("0BBD", resourceCulture); } }
        internal static string _0BD4 { get { return ResourceManager.GetString("0BD4", resourceCulture); } }
        internal static string _0BD5 { get { return ResourceManager.GetString("0BD5", resourceCulture); } }
        internal static string _0BD6 { get { return ResourceManager.GetString("0BD6", resourceCulture); } }
        internal static string _0BD7 { get { return ResourceManager.GetString("0BD7", resourceCulture); } }
        internal static string _0BD8 { get { return ResourceManager.GetString("0BD8", resourceCulture); } }
        internal static string _0C43 { get { return ResourceManager.GetString("0C43", resourceCulture); } }
        internal static string _0C50 { get { return ResourceManager.GetString("0C50", resourceCulture); } }
        internal static string _0C51 { get { return ResourceManager.GetString("0C51", resourceCulture); } }
        internal static string _0C52 { get { return ResourceManager.GetString("0C52", resourceCulture); } }
    }
}
