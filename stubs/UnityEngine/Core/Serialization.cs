// Stand-in for the Unity engine's serialisation hooks and text assets: Instantiate calls the callbacks around its copy.
namespace UnityEngine
{
    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    public partial class TextAsset : Object
    {
        private readonly string m_Text = "";
        private readonly byte[] m_Bytes = new byte[0];

        public TextAsset() { }

        public TextAsset(string text)
        {
            m_Text = text ?? "";
            m_Bytes = System.Text.Encoding.UTF8.GetBytes(m_Text);
        }

        public string text => m_Text;
        public byte[] bytes => m_Bytes;
    }
}
