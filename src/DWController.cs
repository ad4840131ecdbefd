using UnityEngine;

/// <summary>
/// The app's own script, which SysaVo.CreateModel adds by name to each marker's model.
/// </summary>
public class DWController : MonoBehaviour
{
}
