// Stand-in for the Cinematic Temporal Anti-Aliasing camera effect (CTAA_PC): plain, no image effect; only enabled.
using UnityEngine;

public partial class CTAA_PC : MonoBehaviour
{
}
