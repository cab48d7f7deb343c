// Stand-in for the Unity Localization package (UnityEngine.Localization.Components, .Events): LocalizeStringEvent passes its string on through OnUpdateString while enabled.
using System;
using UnityEngine.Events;
using UnityEngine.Localization.Events;

namespace UnityEngine.Localization.Events
{
    [Serializable]
    public partial class UnityEventString : UnityEvent<string>
    {
    }
}

namespace UnityEngine.Localization.Components
{
    public abstract partial class LocalizedMonoBehaviour : MonoBehaviour
    {
    }

    public partial class LocalizeStringEvent : LocalizedMonoBehaviour
    {
        [SerializeField]
        private LocalizedString m_StringReference = new LocalizedString();

        [SerializeField]
        private UnityEventString m_UpdateString = new UnityEventString();

        private LocalizedString.ChangeHandler m_ChangeHandler;

        public LocalizedString StringReference
        {
            get => m_StringReference;
            set
            {
                ClearChangeHandler();
                m_StringReference = value;
                if (isActiveAndEnabled)
                    RegisterChangeHandler();
            }
        }

        public UnityEventString OnUpdateString
        {
            get => m_UpdateString;
            set => m_UpdateString = value;
        }

        public void RefreshString()
        {
            m_StringReference?.RefreshString();
        }

        public void SetTable(string tableReference)
        {
            m_StringReference.TableReference = tableReference;
        }

        public void SetEntry(string entryName)
        {
            m_StringReference.TableEntryReference = entryName;
        }

        protected virtual void OnEnable()
        {
            RegisterChangeHandler();
        }

        protected virtual void OnDisable()
        {
            ClearChangeHandler();
        }

        protected virtual void UpdateString(string value)
        {
            m_UpdateString.Invoke(value);
        }

        private void RegisterChangeHandler()
        {
            if (m_StringReference == null)
                return;
            if (m_ChangeHandler == null)
                m_ChangeHandler = UpdateString;
            m_StringReference.StringChanged += m_ChangeHandler;
        }

        private void ClearChangeHandler()
        {
            if (m_StringReference != null && m_ChangeHandler != null)
                m_StringReference.StringChanged -= m_ChangeHandler;
        }
    }
}
