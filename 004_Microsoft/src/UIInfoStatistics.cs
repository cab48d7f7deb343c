/*
 * Debug readout that shows traffic count, smoothed FPS, heap memory, CPU-bound state, resolution
 * scale and rendering-thread info in optional Text fields. CPU-bound state and resolution scale
 * arrive through DynamicResolutionManager events, which are subscribed in OnEnable; the current
 * values are pushed at once. The rest is polled in Update once per second. Every setter skips its
 * field when the Text reference is unassigned.
 */
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.UI;

public class UIInfoStatistics : UIElement
{
	[SerializeField]
	private Text trafficCountTextValue;

	[SerializeField]
	private Text fpsCountTextValue;

	[SerializeField]
	private Text heapMemoryAllocTotalTextValue;

	[SerializeField]
	private Text cpuBoundTextValue;
	
	[SerializeField]
	private Text resolutionScaleTextValue;

	[SerializeField]
	private Text graphicsMultiThreadedTextValue;

	[SerializeField]
	private Text renderingThreadingModeTextValue;

	private float time = 0f;

	protected override void OnEnable()
	{
		base.OnEnable();
		if ( UnitySingleton<DynamicResolutionManager>.Instance )
		{
			UnitySingleton<DynamicResolutionManager>.Instance.onCPUBoundChanged += OnCPUBoundUpdated;
			UnitySingleton<DynamicResolutionManager>.Instance.onResolutionScaleChanged += OnResolutionScaleChanged;
			// Pushes the current values at once, so the text is correct before the first change
			// event arrives.
			OnCPUBoundUpdated( UnitySingleton<DynamicResolutionManager>.Instance.IsCPUBound() );
			OnResolutionScaleChanged( UnitySingleton<DynamicResolutionManager>.Instance.GetCurrentResolutionScale() );
		}

		UpdateMultithreadRendering();
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		if ( UnitySingleton<DynamicResolutionManager>.InstanceExists )
		{
			UnitySingleton<DynamicResolutionManager>.Instance.onCPUBoundChanged -= OnCPUBoundUpdated;
			UnitySingleton<DynamicResolutionManager>.Instance.onResolutionScaleChanged -= OnResolutionScaleChanged;
		}
	}

	/// <summary>
	/// Exponential moving average of unscaled frame time: each frame moves it 10% toward the latest
	/// delta. For example, 0.020 with a 0.030 frame gives 0.021, which is shown as 1/0.021 ≈ 47 FPS
	/// after the int cast.
	/// </summary>
	private float deltaTime;

	#region Unity Events

	private void Update()
	{
		deltaTime += ( Time.unscaledDeltaTime - deltaTime ) * 0.1f;
		// Gated on scaled Time.time, so the once-per-second refresh pauses while timeScale is 0,
		// even though the frame-time average keeps running.
		if ( Time.time - time >= 1f )
		{
			time = Time.time;
			if ( UnitySingleton<TrafficManager>.InstanceExists )
			{
				OnTrafficCountUpdate( UnitySingleton<TrafficManager>.Instance.GetTrafficCount() );
			}

			OnFPSCountUpdate( (int)( 1f / deltaTime ) );
			OnHeapMemoryUpdate();
			UpdateMultithreadRendering();
		}
	}
	
	#endregion

	private void UpdateMultithreadRendering()
	{
		if ( graphicsMultiThreadedTextValue )
		{
			graphicsMultiThreadedTextValue.text = SystemInfo.graphicsMultiThreaded +"";
		}

		if ( renderingThreadingModeTextValue )
		{
			renderingThreadingModeTextValue.text = SystemInfo.renderingThreadingMode +"";
		}
	}

	#region UI Functions

	private void OnResolutionScaleChanged( float resoScale )
	{
		if ( resolutionScaleTextValue )
		{
			resolutionScaleTextValue.text = resoScale +"";
		}
	}

	private void OnHeapMemoryUpdate()
	{
		if ( heapMemoryAllocTotalTextValue )
		{
			// The first division is long integer division, which truncates. Three steps of 1000 in
			// all give decimal gigabytes, so 2,500,000,000 bytes becomes 2500000, then 2500, then
			// 2.5, shown as "2.50".
			float allocatedToal = Profiler.GetTotalAllocatedMemoryLong() / 1000;
			float totalHeap = ( Profiler.GetTotalUnusedReservedMemoryLong() + Profiler.GetTotalReservedMemoryLong() ) / 1000;

			allocatedToal /= 1000;
			totalHeap /= 1000;
			
			allocatedToal /= 1000;
			totalHeap /= 1000;

			string allocString = string.Format( "{0:f2}", allocatedToal );
			string heapString = string.Format( "{0:f2}", totalHeap );
			
			heapMemoryAllocTotalTextValue.text = allocString +" / " +heapString +" (GB)";
		}
	}

	private void OnCPUBoundUpdated( bool bCPUBound )
	{
		if ( cpuBoundTextValue )
		{
			cpuBoundTextValue.text = bCPUBound +"";
		}
	}

	private void OnTrafficCountUpdate( int trafficCount )
	{
		if ( trafficCountTextValue )
		{
			trafficCountTextValue.text = trafficCount +"";
		}
	}

	private void OnFPSCountUpdate( int fps )
	{
		if ( fpsCountTextValue )
		{
			fpsCountTextValue.text = fps +"";
		}
	}

	#endregion
}
