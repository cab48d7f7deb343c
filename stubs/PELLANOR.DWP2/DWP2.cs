// Stand-in for the Dynamic Water Physics 2 library (PELLANOR.DWP2.WaterObjects, PELLANOR.DWP2.WaterData): plain, no
// buoyancy simulation. A water object asks the provider whose trigger it entered for the water height.
using Unity.Collections;
using UnityEngine;

namespace PELLANOR.DWP2.WaterObjects
{
    /// <summary>
    /// An object that floats in the real library; here it only holds its settings and its current water provider.
    /// </summary>
    public partial class WaterObject : MonoBehaviour
    {
        public float fluidDensity = 1030f;

        internal PELLANOR.DWP2.WaterData.WaterDataProvider waterDataProvider;

        /// <summary>
        /// The water height at a point from the provider the object is in; with none, there is no water (float.MinValue).
        /// </summary>
        public float GetWaterHeightSingle(Vector3 point)
        {
            if (waterDataProvider == null || !waterDataProvider.SupportsWaterHeightQueries())
            {
                return float.MinValue;
            }
            return waterDataProvider.GetWaterHeightSingle(this, point);
        }
    }
}

namespace PELLANOR.DWP2.WaterData
{
    using PELLANOR.DWP2.WaterObjects;

    /// <summary>
    /// Answers water height, normal and flow queries for the water objects inside its trigger.
    /// </summary>
    public abstract partial class WaterDataProvider : MonoBehaviour
    {
        public virtual void Awake()
        {
        }

        public abstract bool SupportsWaterHeightQueries();

        public abstract bool SupportsWaterNormalQueries();

        public abstract bool SupportsWaterFlowQueries();

        public virtual void GetWaterHeights(WaterObject waterObject, ref NativeArray<Vector3> points, ref NativeArray<float> waterHeights)
        {
        }

        public virtual void GetWaterNormals(WaterObject waterObject, ref NativeArray<Vector3> points, ref NativeArray<Vector3> waterNormals)
        {
            for (int i = 0; i < waterNormals.Length; i++)
            {
                waterNormals[i] = Vector3.up;
            }
        }

        public virtual void GetWaterFlows(WaterObject waterObject, ref NativeArray<Vector3> points, ref NativeArray<Vector3> waterFlows)
        {
            for (int i = 0; i < waterFlows.Length; i++)
            {
                waterFlows[i] = Vector3.zero;
            }
        }

        public virtual float GetWaterHeightSingle(WaterObject waterObject, Vector3 point)
        {
            NativeArray<Vector3> points = new NativeArray<Vector3>(1, Allocator.Temp);
            NativeArray<float> heights = new NativeArray<float>(1, Allocator.Temp);
            points[0] = point;
            GetWaterHeights(waterObject, ref points, ref heights);
            float height = heights[0];
            points.Dispose();
            heights.Dispose();
            return height;
        }

        public virtual void OnTriggerEnter(Collider other)
        {
            WaterObject waterObject = other.GetComponentInParent<WaterObject>();
            if (waterObject != null)
            {
                waterObject.waterDataProvider = this;
            }
        }

        public virtual void OnTriggerExit(Collider other)
        {
            WaterObject waterObject = other.GetComponentInParent<WaterObject>();
            if (waterObject != null && waterObject.waterDataProvider == this)
            {
                waterObject.waterDataProvider = null;
            }
        }
    }

    /// <summary>
    /// Flat water at the height of the provider's transform.
    /// </summary>
    public partial class FlatWaterDataProvider : WaterDataProvider
    {
        public override bool SupportsWaterHeightQueries()
        {
            return true;
        }

        public override bool SupportsWaterNormalQueries()
        {
            return false;
        }

        public override bool SupportsWaterFlowQueries()
        {
            return false;
        }

        public override void GetWaterHeights(WaterObject waterObject, ref NativeArray<Vector3> points, ref NativeArray<float> waterHeights)
        {
            float height = transform.position.y;
            for (int i = 0; i < waterHeights.Length; i++)
            {
                waterHeights[i] = height;
            }
        }
    }
}
