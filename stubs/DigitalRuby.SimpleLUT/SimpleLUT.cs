// Stand-in for the SimpleLUT camera effect (DigitalRuby.SimpleLUT): plain, no image effect; holds its settings.
using UnityEngine;

namespace DigitalRuby.SimpleLUT
{
    public partial class SimpleLUT : MonoBehaviour
    {
        [Range(-1f, 1f)]
        public float Brightness;

        [Range(-1f, 1f)]
        public float Contrast;
    }
}
