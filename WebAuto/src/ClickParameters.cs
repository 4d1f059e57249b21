using System;

namespace WebAuto
{
    /// <summary>
    /// What Click and BrutalClick hand over to the click thread: the element and its window.
    /// </summary>
    public class ClickParameters
    {
        public Object element;
        public IntPtr wHandle;
    }
}
