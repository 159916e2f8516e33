/*
 * At Start, sets this object's Text component to the content string looked up by the serialized
 * key.
 */
using game;
using UnityEngine;
using UnityEngine.UI;

namespace ui
{
    public class uiContentsString : MonoBehaviour
    {
        [SerializeField] protected string _key;

        protected void Start()
        {
            gameObject.GetComponent<Text>().text = misc.StringHelper.GetContentString(_key);
        }
    }
}
