using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Small helpers on the engine's own types that the game uses everywhere.
/// </summary>
public static class UnityExtensions
{
    /// <summary>The T on this object, else the nearest one on its parents.</summary>
    public static T GetComponentElseParent<T>(this GameObject gameObject)
    {
        T component = gameObject.GetComponent<T>();
        if (IsAlive(component))
        {
            return component;
        }
        component = gameObject.GetComponentInParent<T>();
        return IsAlive(component) ? component : default(T);
    }

    public static T GetComponentElseParent<T>(this Component component)
    {
        return component.gameObject.GetComponentElseParent<T>();
    }

    public static T GetOrAddComponent<T>(this GameObject gameObject) where T : Component
    {
        T component = gameObject.GetComponent<T>();
        if (!component)
        {
            component = gameObject.AddComponent<T>();
        }
        return component;
    }

    public static T GetOrAddComponent<T>(this Component component) where T : Component
    {
        return component.gameObject.GetOrAddComponent<T>();
    }

    /// <summary>
    /// Adds a component of original's own type to destination and copies original's serialised
    /// field values, and the fields its own class declares, into it.
    /// </summary>
    public static T CopyComponent<T>(this T original, GameObject destination) where T : Component
    {
        Component copy = destination.AddComponent(original.GetType());
        CopyFields(original, copy);
        return copy as T;
    }

    /// <summary>Copies original's field values, as CopyComponent does, into destination, a component of the same type.</summary>
    public static void CopyComponentValues<T>(this T original, T destination) where T : Component
    {
        CopyFields(original, destination);
    }

    /// <summary>The first T whose GameObject lies in the same scene as gameObject.</summary>
    public static T FindObjectOfTypeInScene<T>(GameObject gameObject) where T : Component
    {
        foreach (T found in UnityEngine.Object.FindObjectsOfType<T>())
        {
            if (found.gameObject.scene == gameObject.scene)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>Brings a colour brighter than intensity (HDR) down until its brightest channel equals intensity; a colour within it, and alpha, are kept.</summary>
    public static void SetColorHDR(ref Color color, float intensity)
    {
        float max = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
        if (max <= intensity)
        {
            return;
        }
        float scale = intensity / max;
        color.r *= scale;
        color.g *= scale;
        color.b *= scale;
    }

    /// <summary>
    /// Smoothly damps a rotation towards target, the quaternion counterpart of Mathf.SmoothDamp;
    /// deriv holds the velocity between calls.
    /// </summary>
    public static Quaternion SmoothDamp(this Quaternion rot, Quaternion target, ref Quaternion deriv, float smoothTime, float deltaTime)
    {
        if (deltaTime < Mathf.Epsilon)
        {
            return rot;
        }

        // Takes the short way round.
        float multi = Quaternion.Dot(rot, target) > 0f ? 1f : -1f;
        target.x *= multi;
        target.y *= multi;
        target.z *= multi;
        target.w *= multi;

        Vector4 result = new Vector4(
            Mathf.SmoothDamp(rot.x, target.x, ref deriv.x, smoothTime, Mathf.Infinity, deltaTime),
            Mathf.SmoothDamp(rot.y, target.y, ref deriv.y, smoothTime, Mathf.Infinity, deltaTime),
            Mathf.SmoothDamp(rot.z, target.z, ref deriv.z, smoothTime, Mathf.Infinity, deltaTime),
            Mathf.SmoothDamp(rot.w, target.w, ref deriv.w, smoothTime, Mathf.Infinity, deltaTime)).normalized;

        // Keeps the velocity tangent to the unit sphere.
        Vector4 derivVector = new Vector4(deriv.x, deriv.y, deriv.z, deriv.w);
        Vector4 derivError = result * (Vector4.Dot(derivVector, result) / Vector4.Dot(result, result));
        deriv.x -= derivError.x;
        deriv.y -= derivError.y;
        deriv.z -= derivError.z;
        deriv.w -= derivError.w;

        return new Quaternion(result.x, result.y, result.z, result.w);
    }

    /// <summary>
    /// Drives a joint configured in local space towards targetLocalRotation, relative to the local
    /// rotation the body had when the joint was set up.
    /// </summary>
    public static void SetTargetRotationLocal(this ConfigurableJoint joint, Quaternion targetLocalRotation, Quaternion startLocalRotation)
    {
        SetTargetRotationInternal(joint, targetLocalRotation, startLocalRotation, Space.Self);
    }

    /// <summary>
    /// Drives a joint configured in world space towards targetWorldRotation, relative to the world
    /// rotation the body had when the joint was set up.
    /// </summary>
    public static void SetTargetRotation(this ConfigurableJoint joint, Quaternion targetWorldRotation, Quaternion startWorldRotation)
    {
        SetTargetRotationInternal(joint, targetWorldRotation, startWorldRotation, Space.World);
    }

    /// <summary>
    /// Columns (x) and rows (y) the grid lays its active children out in: fixed by its constraint,
    /// or as many cells as fit across its width.
    /// </summary>
    public static Vector2Int GetColumRowCount(this GridLayoutGroup grid)
    {
        int count = 0;
        for (int i = 0; i < grid.transform.childCount; i++)
        {
            if (grid.transform.GetChild(i).gameObject.activeSelf)
            {
                count++;
            }
        }

        int columns;
        int rows;
        switch (grid.constraint)
        {
            case GridLayoutGroup.Constraint.FixedColumnCount:
                columns = Mathf.Max(1, grid.constraintCount);
                rows = Mathf.CeilToInt(count / (float)columns);
                break;
            case GridLayoutGroup.Constraint.FixedRowCount:
                rows = Mathf.Max(1, grid.constraintCount);
                columns = Mathf.CeilToInt(count / (float)rows);
                break;
            default:
                RectTransform rectTransform = grid.transform as RectTransform;
                float width = rectTransform ? rectTransform.rect.width : 0f;
                columns = Mathf.Max(1, Mathf.FloorToInt((width + grid.spacing.x + 0.001f) / (grid.cellSize.x + grid.spacing.x)));
                rows = Mathf.CeilToInt(count / (float)columns);
                break;
        }
        return new Vector2Int(columns, rows);
    }

    /// <summary>Scrolls so that target sits in the middle of the scroll view, as far as the content allows.</summary>
    public static void ScrollToCenter(this ScrollRect scrollRect, RectTransform target)
    {
        RectTransform content = scrollRect.content;
        RectTransform viewport = scrollRect.viewport ? scrollRect.viewport : scrollRect.transform as RectTransform;
        if (!content || !viewport || !target)
        {
            return;
        }

        Vector3 targetInContent = content.InverseTransformPoint(target.TransformPoint(target.rect.center));
        Rect contentRect = content.rect;
        Rect viewportRect = viewport.rect;

        if (scrollRect.vertical)
        {
            float scrollable = contentRect.height - viewportRect.height;
            if (scrollable > 0f)
            {
                float fromTop = contentRect.yMax - targetInContent.y;
                scrollRect.verticalNormalizedPosition = Mathf.Clamp01(1f - (fromTop - viewportRect.height * 0.5f) / scrollable);
            }
        }

        if (scrollRect.horizontal)
        {
            float scrollable = contentRect.width - viewportRect.width;
            if (scrollable > 0f)
            {
                float fromLeft = targetInContent.x - contentRect.xMin;
                scrollRect.horizontalNormalizedPosition = Mathf.Clamp01((fromLeft - viewportRect.width * 0.5f) / scrollable);
            }
        }
    }

    private static void SetTargetRotationInternal(ConfigurableJoint joint, Quaternion targetRotation, Quaternion startRotation, Space space)
    {
        // The joint's frame, from its axis and secondary axis.
        Vector3 right = joint.axis;
        Vector3 forward = Vector3.Cross(joint.axis, joint.secondaryAxis).normalized;
        Vector3 up = Vector3.Cross(forward, right).normalized;
        Quaternion worldToJointSpace = Quaternion.LookRotation(forward, up);

        Quaternion resultRotation = Quaternion.Inverse(worldToJointSpace);
        // Joint space runs opposite to the body's rotation, so the change is inverted.
        if (space == Space.World)
        {
            resultRotation *= startRotation * Quaternion.Inverse(targetRotation);
        }
        else
        {
            resultRotation *= Quaternion.Inverse(targetRotation) * startRotation;
        }
        resultRotation *= worldToJointSpace;

        joint.targetRotation = resultRotation;
    }

    private static bool IsAlive<T>(T component)
    {
        if (component is UnityEngine.Object unityObject)
        {
            return unityObject != null;
        }
        return component != null;
    }

    private static void CopyFields(Component source, Component destination)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        // The engine's own base classes keep the object's identity (its GameObject, id, name):
        // only the fields declared below them are copied.
        for (Type type = source.GetType(); type != null && !IsEngineBase(type); type = type.BaseType)
        {
            if (!type.IsInstanceOfType(destination))
            {
                continue;
            }
            foreach (FieldInfo field in type.GetFields(flags))
            {
                // The serialised values, as the engine copies a component's values, and the state its own
                // class keeps, which a copy carries on with (a base class's bookkeeping stays the copy's own).
                if ((type == source.GetType() || field.IsPublic || field.IsDefined(typeof(SerializeField), true)) && !field.IsNotSerialized)
                {
                    field.SetValue(destination, field.GetValue(source));
                }
            }
        }
    }

    private static bool IsEngineBase(Type type)
    {
        return type == typeof(MonoBehaviour) || type == typeof(Behaviour) || type == typeof(Component) || type == typeof(UnityEngine.Object);
    }
}
