/*
 * Event data holding one value of any type in Obj, which the plug detector fills with port
 * numbers.
 */
using System;

namespace Aldario.Common.SerialPorts
{
    public class ObjectEventArgs<T> : EventArgs
    {

        #region Constructor

        public ObjectEventArgs()
        {
        }

        public ObjectEventArgs(T obj)
        {
            Obj = obj;
        }

        #endregion

        public T Obj { get; set; }
    }
}
