/*
 * Calls the assignable OnClick delegate, if one is set, whenever Unity reports a mouse press on
 * this object, and logs each press.
 */
using UnityEngine;

namespace Diorama
{
    public class OnClickCallback : MonoBehaviour
    {

        public delegate void OnClickFunc();
        public OnClickFunc OnClick;

        void OnMouseDown()
        {

            Debug.Log("on mouse down " + this);
            if ( OnClick != null )
            {
                OnClick();
            }
        }
    }
}
