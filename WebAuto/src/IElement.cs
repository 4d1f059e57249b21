using System;

namespace WebAuto
{
    /// <summary>
    /// A browser window or an element in it, as GetWindow and GetElement return it.
    /// </summary>
    public interface IElement
    {
        IElement GetElement(String parameters);
        void Click();
        void SetText(String text);
    }
}
