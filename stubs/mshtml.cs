// Stands in for Internet Explorer: the members of the mshtml interop types (Microsoft HTML Object
// Library) that WebAuto calls. On Windows, IE's own interop assembly takes this file's place.
namespace mshtml
{
    /// <summary>
    /// Unlike the interop types, these carry no ComImport or Guid attribute, so no COM object casts
    /// to them.
    /// </summary>
    public interface IHTMLElement
    {
        string id { get; }
        string outerHTML { get; set; }
        object document { get; }
        void click();
        void scrollIntoView(object varargStart);
        void setAttribute(string strAttributeName, object AttributeValue, int lFlags = 1);
    }

    public interface IHTMLElement2
    {
        void focus();
        void blur();
        void setCapture(bool containerCapture = true);
        void releaseCapture();
        IHTMLRect getBoundingClientRect();
    }

    public interface IHTMLTextAreaElement
    {
        string value { get; set; }
    }

    public interface IHTMLRect
    {
        int left { get; }
        int top { get; }
        int right { get; }
        int bottom { get; }
    }

    public interface IHTMLElementCollection
    {
        int length { get; }
        object item(object name, object index);
    }

    public interface IHTMLDocument2
    {
        IHTMLElementCollection all { get; }
        string url { get; }
        string readyState { get; }
        FramesCollection frames { get; }
        IHTMLWindow2 parentWindow { get; }
    }

    public interface IHTMLDocument3
    {
        IHTMLElement getElementById(string v);
    }

    public interface IHTMLFramesCollection2
    {
        int length { get; }
        object item(ref object pvarIndex);
    }

    public interface FramesCollection : IHTMLFramesCollection2
    {
    }

    public interface IHTMLWindow2 : IHTMLFramesCollection2
    {
        IHTMLDocument2 document { get; }
    }

    public interface IHTMLWindow3
    {
        int screenLeft { get; }
        int screenTop { get; }
    }
}
