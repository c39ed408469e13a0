namespace LorvoNo {
    internal class TransactionCode {
        internal string Code;
        internal string ShortDesc;
        internal string LongDesc;
    }

    internal class TransactionCodeDefaults {
        internal string TypeOfService;
        internal string PlaceOfService;
        internal string RevenueCode;
        internal bool Taxable;
        internal string Mod1;
        internal string Mod2;
        internal string Mod3;
        internal string Mod4;

        /// <summary>
        /// The field order is fixed and forms the serialized layout. Taxable is written as "1" or
        /// "0", and null modifiers stay null.
        /// </summary>
        internal string[] Serialize () {
            return new[] { TypeOfService, PlaceOfService, RevenueCode, Taxable ? "1" : "0", Mod1, Mod2, Mod3, Mod4 };
        }
    }
}
