/*
 * XML-serializable result of a WinLine web service call: an overall success flag, one
 * ResultDetails element, and a list of detail entries. WinLineServerSession.Import adds each
 * ResultDetails node of the response to that list. ResultDetailsAsString flattens whichever
 * details are present into one text.
 */
using System.Xml.Serialization;

namespace WinLineServerClient.Classes.Results
{
    /// <remarks/>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public partial class MESOWebServiceResult
    {

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute()]
        public bool OverallSuccess { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute()]
        public MESOWebServiceResultResultDetails? ResultDetails { get; set; }

        public string ResultDetailsAsString()
        {
            // When the list is null or empty, this falls back to the single ResultDetails text, or
            // to "" when that is null too.
            if (this.MultipleResultDetails is null || this.MultipleResultDetails.Count == 0) return this.ResultDetails?.ToString() ?? "";
            // Otherwise ResultDetails is ignored and each entry's text is joined with "|", e.g.
            // two entries give "KeyValue=A, ...|KeyValue=B, ...".
            return string.Join("|", this.MultipleResultDetails.Select(d => d.ToString()));
        }

        /// <summary>
        /// Starts as an empty list, so Import can call Add without a null check. A setter can still
        /// assign null, which ResultDetailsAsString handles.
        /// </summary>
        public List<MESOWebServiceResultResultDetails> MultipleResultDetails { get; set; } = new();
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "ResultDetails")]
    public partial class MESOWebServiceResultResultDetails
    {

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute()]
        public string KeyValue { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute()]
        public string VoucherNumber { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute()]
        public bool Success { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute()]
        public int ErrorCode { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute()]
        public string ErrorText { get; set; }

        public override string ToString()
        {
            // Null string fields appear as nothing after their "=".
            return $"KeyValue={KeyValue}, VoucherNumber={VoucherNumber}, Success={Success}, ErrorCode={ErrorCode}, ErrorText={ErrorText}";
        }
    }
}
