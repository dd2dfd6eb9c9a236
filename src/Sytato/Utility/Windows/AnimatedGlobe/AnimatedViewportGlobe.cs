/*
 * Renders a globe in a WPF Viewport3D with a flat marker for each GlobeLocation. It flies the
 * camera to the selected location, or spins it around the globe when nothing is selected. The
 * camera and the point light share one transform made of two rotations: latitude about Z, then
 * longitude about Y. Each marker is placed with the same two rotations, so setting those angles to
 * a location's values puts the camera straight above its marker. Marker models in m_mgLocations
 * follow the order of GlobeLocations, plus an extra marker at the end for a selection outside the
 * collection. Property callbacks start the travel and spin animations, and collection events keep
 * the markers in step.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Animation;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Sytato.Utility.Windows;

namespace Sytato.Utility.Windows.AnimatedGlobe
{
	/// <summary>
	/// Builds its whole scene in the constructor and is driven only through dependency properties.
	/// GlobeMaterial sets the globe's surface and GlobeLocations supplies the markers.
	/// </summary>
	public class AnimatedViewportGlobe : System.Windows.Controls.Viewport3D
	{
		// Constants
		static double    c_fLightDistance  = 40;
		/// <summary>
		/// Used for both arguments of MeshUtility.CreateSphere when the globe mesh is built.
		/// </summary>
		static int       c_nGlobeSegments  = 32;
        /// <summary>
        /// Ends of the idle spin: the longitude angle runs from 180 down to -180 once per
        /// GlobeRotationDuration, then repeats.
        /// </summary>
        const double     c_fRotateStart = 180;
        const double     c_fRotateEnd = -180;
        /// <summary>
        /// Marker scales. Close is the base value and the end of a fly-in. Far, about ten and two
        /// thirds times close, is reached when the camera backs off to spin. The animation value, a
        /// little over twice close, is the peak of the selected marker's pulse.
        /// </summary>
        const double     c_fCircleScaleClose = .003125;
        const double     c_fCircleScaleFar =   0.03333333333333333;
        const double     c_fCircleScaleAnimation = 0.006666666666666667;
        /// <summary>
        /// X offset of every marker before its latitude and longitude rotations, on the same axis
        /// the camera sits on at (-distance, 0, 0).
        /// </summary>
        const double     c_fCircleDistance = -1;

        // Members
        private readonly ScaleTransform3D m_scaleCircles;
        /// <summary>
        /// m_scaleCircles is shared by every unselected marker, so one animation of it resizes them
        /// all together. m_scaleAnimatedCircles is shared by the selected marker and pulses
        /// forever.
        /// </summary>
        private readonly ScaleTransform3D m_scaleAnimatedCircles;
		/// <summary>
		/// Holds one marker model per location, at the same index as its location in
		/// GlobeLocations.
		/// </summary>
		private Model3DGroup m_mgLocations;
		private GeometryModel3D m_gmGlobe;
		/// <summary>
		/// These drive the transform shared by the camera and the light. m_rotateLatitude holds the
		/// negated latitude, so a location at 30 degrees is viewed with an angle of -30.
		/// </summary>
		private AxisAngleRotation3D m_rotateLatitude;
		private AxisAngleRotation3D m_rotateLongitude;
		/// <summary>
		/// Sits on the negative X axis looking toward the origin. The distance callbacks compare
		/// their limits against its X coordinate, negated.
		/// </summary>
		private PerspectiveCamera m_camera;

        public AnimatedViewportGlobe()
            : base()
        {
            // Every marker starts at the close scale.
            m_scaleCircles = new ScaleTransform3D(c_fCircleScaleClose, c_fCircleScaleClose, c_fCircleScaleClose);
            // Cloned before any animation is applied, so the copy's base value is also the close
            // scale. Its pulse, having no From, therefore runs between the close scale and
            // c_fCircleScaleAnimation.
            m_scaleAnimatedCircles = m_scaleCircles.Clone();
            // The desired frame rate must be set before freezing, since a frozen timeline can no
            // longer be changed. SetDesiredFrameRate returns the timeline, so both steps fit in
            // one expression.
            var circleScaleAnimation = (DoubleAnimation)SetDesiredFrameRate(new DoubleAnimation(c_fCircleScaleAnimation, TimeSpan.FromSeconds(1))
            {
                RepeatBehavior = RepeatBehavior.Forever,
                AutoReverse = true,
            }, 30).GetAsFrozen();

            // The same frozen animation drives all three axes, so the marker pulses uniformly.
            m_scaleAnimatedCircles.BeginAnimation(ScaleTransform3D.ScaleXProperty, circleScaleAnimation);
            m_scaleAnimatedCircles.BeginAnimation(ScaleTransform3D.ScaleYProperty, circleScaleAnimation);
            m_scaleAnimatedCircles.BeginAnimation(ScaleTransform3D.ScaleZProperty, circleScaleAnimation);

            ModelVisual3D visual = new ModelVisual3D();
            Children.Add(visual);

            Model3DGroup group = new Model3DGroup();
            visual.Content = group;

            m_mgLocations = new Model3DGroup();
            group.Children.Add(m_mgLocations);

            m_gmGlobe = new GeometryModel3D();
            m_gmGlobe.Geometry = MeshUtility.CreateSphere(c_nGlobeSegments, c_nGlobeSegments);

            group.Children.Add(m_gmGlobe);

            // One transform group is shared by the point light and the camera. Rotating the view
            // therefore carries the light with it, keeping the light on the camera's side of the
            // globe.
            Transform3DGroup lightTransform = new Transform3DGroup();
            // Latitude rotates about Z first, then longitude about Y, the same order
            // GetLocationTransform uses for markers.
            m_rotateLatitude = new AxisAngleRotation3D(new Vector3D(0, 0, 1), 0);
            lightTransform.Children.Add(new RotateTransform3D(m_rotateLatitude));

            m_rotateLongitude = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 0);
            lightTransform.Children.Add(new RotateTransform3D(m_rotateLongitude));

            Children.Add(new ModelVisual3D()
            {
                Content = new PointLight()
                {
                    Color = Colors.White,
                    Position = new Point3D(-c_fLightDistance, 60.0, 0.0),
                    Transform = lightTransform
                }
            });

            // Lights every face evenly at about a third of full intensity (85 of 255 per channel).
            Children.Add(new ModelVisual3D()
            {
                Content = (AmbientLight)new AmbientLight() { Color = Color.FromRgb(85, 85, 85) }.GetAsFrozen()
            });

            // Reads MaximumCameraDistance once, at construction, so a later change reaches the
            // camera only through OnMaximumCameraDistanceChanged.
            m_camera = new PerspectiveCamera(
                new Point3D(-MaximumCameraDistance, 0, 0),
                new Vector3D(1, 0, 0), new Vector3D(0, 1, 0),
                45);

            Camera = m_camera;

            Camera.Transform = lightTransform;
        }

        #region GlobeMaterial DependencyProperty Support
        /// <summary>
        /// Copied onto the globe model whenever it changes. With the default of null, the globe
        /// model has no material.
        /// </summary>
        public static DependencyProperty GlobeMaterialProperty = DependencyProperty.Register("GlobeMaterial",
            typeof(Material), typeof(AnimatedViewportGlobe), new PropertyMetadata(null, OnGlobeMaterialChanged));
        public Material GlobeMaterial
        {
            get
            {
                return (Material)GetValue(GlobeMaterialProperty);
            }
            set
            {
                SetValue(GlobeMaterialProperty, value);
            }
        }
        private static void OnGlobeMaterialChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var c = (AnimatedViewportGlobe)sender;
            c.m_gmGlobe.Material = c.GlobeMaterial;
        }
        #endregion

        #region MaximumCameraDistance DependencyProperty Support
        public static DependencyProperty MaximumCameraDistanceProperty = DependencyProperty.Register("MaximumCameraDistance",
            typeof(double), typeof(AnimatedViewportGlobe), new PropertyMetadata(4.0, OnMaximumCameraDistanceChanged));
        public double MaximumCameraDistance
        {
            get
            {
                return (double)GetValue(MaximumCameraDistanceProperty);
            }
            set
            {
                SetValue(MaximumCameraDistanceProperty, value);
            }
        }
        /// <summary>
        /// Snaps the camera to the new maximum if it sat at the old maximum or is now beyond the
        /// new one. Example: lowering the maximum from 4 to 3 with the camera at 4 moves it to 3,
        /// while a camera at 2 stays put. The new position has Y and Z reset to 0.
        /// </summary>
        private static void OnMaximumCameraDistanceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var c = (AnimatedViewportGlobe)sender;
            var distance = -c.m_camera.Position.X;
            if (distance == (double)e.OldValue || distance > (double)e.NewValue)
            {
                // Make sure that if camera is at maximum distance, that it moves along
                c.m_camera.Position = new Point3D(-(double)e.NewValue, 0, 0);
            }
        }
        #endregion

        #region MinimumCameraDistance DependencyProperty Support
        public static DependencyProperty MinimumCameraDistanceProperty = DependencyProperty.Register("MinimumCameraDistance",
            typeof(double), typeof(AnimatedViewportGlobe), new PropertyMetadata(1.25, OnMinimumCameraDistanceChanged));
        public double MinimumCameraDistance
        {
            get
            {
                return (double)GetValue(MinimumCameraDistanceProperty);
            }
            set
            {
                SetValue(MinimumCameraDistanceProperty, value);
            }
        }
        /// <summary>
        /// Mirrors the maximum rule. Raising the minimum from 1.25 to 2 pulls a camera at 1.25 or
        /// 1.5 out to 2, and a camera at 3 stays where it is.
        /// </summary>
        private static void OnMinimumCameraDistanceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var c = (AnimatedViewportGlobe)sender;
            var distance = -c.m_camera.Position.X;
            if (distance == (double)e.OldValue || distance < (double)e.NewValue)
            {
                // Make sure that if camera is at minimum, it moves along
                c.m_camera.Position = new Point3D(-(double)e.NewValue, 0, 0);
            }
        }
        #endregion

        #region SelectedLocation DependencyProperty Support
        public static DependencyProperty SelectedLocationProperty = DependencyProperty.Register("SelectedLocation",
            typeof(GlobeLocation), typeof(AnimatedViewportGlobe), new PropertyMetadata(null, OnSelectedLocationChanged));
        public GlobeLocation SelectedLocation {
            get
            {
                return (GlobeLocation)GetValue(SelectedLocationProperty);
            }
            set
            {
                SetValue(SelectedLocationProperty, value);
            }
        }
        private static void OnSelectedLocationChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((AnimatedViewportGlobe)sender).SelectedLocationChanged(e.OldValue as GlobeLocation, e.NewValue as GlobeLocation);
        }
        /// <summary>
        /// The marker and camera steps run only when GlobeLocations is set; the spin check at the
        /// end does not depend on it.
        /// </summary>
        private void SelectedLocationChanged(GlobeLocation locOld, GlobeLocation locNew)
        {   
            if (null != GlobeLocations)
            {
                // Re-selecting the same location starts no new animation.
                if (locOld == locNew)
                {
                    return;
                }

                // Restore original size of old location.
                int nOldIndex = GlobeLocations.IndexOf(locOld);

                // An old selection found in the collection gets back the shared, non-pulsing
                // scale.
                if (nOldIndex >= 0)
                {
                    var gmOld = m_mgLocations.Children[nOldIndex] as GeometryModel3D;
                    gmOld.Transform = GetLocationTransform(locOld, TransformOptions.None);
                }
                else if (m_mgLocations.Children.Count > GlobeLocations.Count)
                {
                    // The old selection was not in the collection: remove its own marker, the last one.
                    m_mgLocations.Children.RemoveAt(m_mgLocations.Children.Count - 1);
                }

                // Animate scale of new location.
                int nNewIndex = GlobeLocations.IndexOf(locNew);

                // A new selection outside the collection gets its own marker, appended after all
                // the collection's markers.
                GeometryModel3D gmGeometry = null;
                if (nNewIndex >= 0)
                {
                    gmGeometry = m_mgLocations.Children[nNewIndex] as GeometryModel3D;
                }
                else if (locNew != null)
                {
                    gmGeometry = CreateGeometryForLocation(locNew);
                    m_mgLocations.Children.Add(gmGeometry);
                }
                if (gmGeometry != null)
                {
                    // Switching to m_scaleAnimatedCircles makes this marker pulse.
                    gmGeometry.Transform = GetLocationTransform(locNew, TransformOptions.AnimateScale);
                }

                // Travel starts from the old location. When there was none, it starts from the
                // current rotation angles; the latitude rotation is the negated latitude.
                double fLatitudeOld = -m_rotateLatitude.Angle;
                double fLongitudeOld = m_rotateLongitude.Angle;
                if (locOld != null)
                {
                    fLatitudeOld = locOld.Latitude;
                    fLongitudeOld = locOld.Longitude;
                }

                // Animate camera rotation and position
                if (locNew != null)
                {
                    // Travel time scales with the great-circle distance on a unit sphere. A
                    // distance of pi takes the whole MaxTravelTime; with the default of 6 seconds,
                    // a distance of pi/2 takes 3 seconds. A zero distance gives a zero-length
                    // animation.
                    double fTravelDistance = MathUtility.GreatCircleDistance(
                        1.0, fLatitudeOld, fLongitudeOld, locNew.Latitude, locNew.Longitude);
                    double fTravelSeconds = fTravelDistance / Math.PI * MaxTravelTime.TotalSeconds;

                    // Neither angle animation sets a From, so each starts at the current animated
                    // angle and runs numerically to its target. A longitude going from 170 to -170
                    // sweeps 340 degrees. The default handoff replaces any spin that is running.
                    DoubleAnimation abLatitude = (DoubleAnimation)(new DoubleAnimation(-locNew.Latitude, TimeSpan.FromSeconds(fTravelSeconds))
                    {
                        DecelerationRatio = .5,
                    }).GetAsFrozen();
                    m_rotateLatitude.BeginAnimation(AxisAngleRotation3D.AngleProperty, abLatitude);

                    DoubleAnimation abLongitude = (DoubleAnimation)(new DoubleAnimation(locNew.Longitude, TimeSpan.FromSeconds(fTravelSeconds))
                    {
                        DecelerationRatio = .5,
                    }).GetAsFrozen();
                    m_rotateLongitude.BeginAnimation(AxisAngleRotation3D.AngleProperty, abLongitude);

                    // The zoom and the marker shrink get half a second more than the rotation, so
                    // the approach ends after the camera is already over the location.
                    TimeSpan ts = TimeSpan.FromSeconds(fTravelSeconds + .5);

                    var cameraAnimation = (Point3DAnimation)(new Point3DAnimation(
                        new Point3D(-MinimumCameraDistance, 0, 0), ts)
                    {
                        DecelerationRatio = .5,
                    }).GetAsFrozen();
                    // Moves the camera to the minimum distance on the axis, dropping any Y and Z
                    // offset the spin used.
                    m_camera.BeginAnimation(PerspectiveCamera.PositionProperty, cameraAnimation, HandoffBehavior.SnapshotAndReplace);

                    // Shrinks the unselected markers back to the close scale while zooming in.
                    var scaleAnimation = (DoubleAnimation)(new DoubleAnimation(c_fCircleScaleClose, ts)
                    {
                        DecelerationRatio = .5,
                    }).GetAsFrozen();
                    m_scaleCircles.BeginAnimation(ScaleTransform3D.ScaleXProperty, scaleAnimation, HandoffBehavior.SnapshotAndReplace);
                    m_scaleCircles.BeginAnimation(ScaleTransform3D.ScaleYProperty, scaleAnimation, HandoffBehavior.SnapshotAndReplace);
                    m_scaleCircles.BeginAnimation(ScaleTransform3D.ScaleZProperty, scaleAnimation, HandoffBehavior.SnapshotAndReplace);
                }
            }

            // Runs even when GlobeLocations is null, so clearing the selection starts the spin
            // either way.
            if (RotateOnNullSelection && locNew == null)
            {
                RotateCamera();
            }
        }
        #endregion

        #region RotateCamera()
        /// <summary>
        /// Backs the camera out to the spin position and starts the endless longitude spin. When
        /// the camera is already there, only the spin is started, and the longitude jumps to 180 at
        /// once.
        /// </summary>
        private void RotateCamera()
        {
            // Spin position: the maximum distance, with the two offsets moving the camera off the
            // axis in Y and Z.
            var c = new Point3D(-MaximumCameraDistance, CameraRotateViewVerticalOffset, CameraRotateViewHorizontalOffset);
            var tsRestartGlobeRotation = TimeSpan.FromSeconds(0);
            var ts = TimeSpan.FromSeconds(0);

            // The comparison is exact, so any difference, however small, triggers the five-second
            // move.
            if (m_camera.Position != c)
            {
                ts = TimeSpan.FromSeconds(5);
                var aPosition = (Point3DAnimation)(new Point3DAnimation(c, ts)
                {
                    DecelerationRatio = .5,
                }).GetAsFrozen();
                m_camera.BeginAnimation(PerspectiveCamera.PositionProperty, aPosition);

                var aScale = (DoubleAnimation)(new DoubleAnimation(c_fCircleScaleFar, ts)
                {
                    DecelerationRatio = .5,
                }).GetAsFrozen();
                m_scaleCircles.BeginAnimation(ScaleTransform3D.ScaleXProperty, aScale, HandoffBehavior.SnapshotAndReplace);
                m_scaleCircles.BeginAnimation(ScaleTransform3D.ScaleYProperty, aScale, HandoffBehavior.SnapshotAndReplace);
                m_scaleCircles.BeginAnimation(ScaleTransform3D.ScaleZProperty, aScale, HandoffBehavior.SnapshotAndReplace);

                // Latitude
                var latitude = (DoubleAnimation)(new DoubleAnimation(0, ts)
                {
                    DecelerationRatio = .5,
                }).GetAsFrozen();
                // Latitude returns to the equator during the move.
                m_rotateLatitude.BeginAnimation(AxisAngleRotation3D.AngleProperty, latitude);

                // Longitude
                var fNewLongitude = m_rotateLongitude.Angle - (360.0 / GlobeRotationDuration.TotalSeconds) * ts.TotalSeconds;
                // fNewLongitude continues the spin at its normal rate during the move. At 360
                // degrees per 60 seconds, or 6 degrees per second, five seconds take an angle of
                // 20 to -10. No deceleration is set, so the speed matches the spin that follows.
                var longitudeAbrupt = (DoubleAnimation)(new DoubleAnimation(fNewLongitude, ts)).GetAsFrozen();
                m_rotateLongitude.BeginAnimation(AxisAngleRotation3D.AngleProperty, longitudeAbrupt);

                // Beyond -180 the spin range is left, so 360 is added to the angle; this names the
                // same rotation but puts the run-down's start back inside the range.
                if (fNewLongitude < c_fRotateEnd)
                {
                    m_rotateLongitude.Angle += 360;
                }

                // Time to run from the current angle down to -180 at the spin rate. With the
                // default duration, an angle of 90 gives (60 / 360) * (90 + 180) = 45 seconds.
                tsRestartGlobeRotation = TimeSpan.FromSeconds((GlobeRotationDuration.TotalSeconds / 360) * (m_rotateLongitude.Angle + c_fRotateStart));
                // Composed after the move, so the run-down takes over from where the move ends.
                m_rotateLongitude.BeginAnimation(AxisAngleRotation3D.AngleProperty,
                    (DoubleAnimation)SetDesiredFrameRate(new DoubleAnimation(c_fRotateEnd, tsRestartGlobeRotation) { BeginTime = ts }, 10).GetAsFrozen(),
                    HandoffBehavior.Compose);
            }

            // Starts once the move and the run-down to -180 are over. It runs at 10 fps, which is
            // enough for the slow spin. After a move it is composed too, so the move and the
            // run-down are not discarded.
            DoubleAnimation aRotate = (DoubleAnimation)SetDesiredFrameRate(new DoubleAnimation(c_fRotateStart, c_fRotateEnd, GlobeRotationDuration)
            {
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = tsRestartGlobeRotation + ts,
            }, 10).GetAsFrozen();
            // Without a move ts is zero, so the spin replaces whatever longitude animation was
            // running.
            m_rotateLongitude.BeginAnimation(AxisAngleRotation3D.AngleProperty,
                aRotate, ts > TimeSpan.Zero ? HandoffBehavior.Compose : HandoffBehavior.SnapshotAndReplace);
        }
        #endregion

        /// <summary>
        /// Sets the desired frame rate on a timeline and returns that same timeline, so the call
        /// can be chained inside an expression before GetAsFrozen.
        /// </summary>
        public static T SetDesiredFrameRate<T>(T timeline, int? nFrameRate) where T : Timeline
        {
            Timeline.SetDesiredFrameRate(timeline, nFrameRate);
            return timeline;
        }

        #region GlobeLocations DependencyProperty Support

        /// <summary>
        /// Registered through DependencyPropertyUtility, with OnGlobeLocationsChanged as the change
        /// handler.
        /// </summary>
        public static DependencyProperty GlobeLocationsProperty = DependencyPropertyUtility.Register<ObservableCollection<GlobeLocation>, AnimatedViewportGlobe>(
            "GlobeLocations", null, c => c.OnGlobeLocationsChanged);

        public ObservableCollection<GlobeLocation> GlobeLocations
        {
            get
            {
                return (ObservableCollection<GlobeLocation>)GetValue(GlobeLocationsProperty);
            }
            set
            {
                SetValue(GlobeLocationsProperty, value);
            }
        }
        /// <summary>
        /// Moves the CollectionChanged subscription from the old collection to the new one and
        /// rebuilds every marker in the new order. The rebuild also drops a marker appended for an
        /// out-of-collection selection. Every rebuilt marker, the selected one included, gets the
        /// non-pulsing scale.
        /// </summary>
        private void OnGlobeLocationsChanged(ObservableCollection<GlobeLocation> collOld,
            ObservableCollection<GlobeLocation> collNew)
        {
            if (collOld != null)
            {
                collOld.CollectionChanged -= GlobeLocations_CollectionChanged;
            }

            // Clear old locations
            m_mgLocations.Children.Clear();

            if (collNew != null)
            {
                collNew.CollectionChanged += GlobeLocations_CollectionChanged;

                AddLocationsGeometry(collNew);
            }
        }

        #endregion

        #region MaxTravelTime DependencyProperty Support
        /// <summary>
        /// Time for a travel with a great-circle distance of pi; shorter travels take
        /// proportionally less.
        /// </summary>
        public static DependencyProperty MaxTravelTimeProperty = DependencyProperty.Register("MaxTravelTime",
            typeof(TimeSpan), typeof(AnimatedViewportGlobe), new PropertyMetadata(TimeSpan.FromSeconds(6)));
        public TimeSpan MaxTravelTime
        {
            get
            {
                return (TimeSpan)GetValue(MaxTravelTimeProperty);
            }
            set
            {
                SetValue(MaxTravelTimeProperty, value);
            }
        }
        #endregion

        #region GlobeRotationDuration DependencyProperty Support
        /// <summary>
        /// Length of one full longitude turn in the idle spin. It also sets the rate at which
        /// RotateCamera continues the longitude during its move.
        /// </summary>
        public static DependencyProperty GlobeRotationDurationProperty = DependencyProperty.Register("GlobeRotationDuration",
            typeof(TimeSpan), typeof(AnimatedViewportGlobe), new PropertyMetadata(TimeSpan.FromSeconds(60)));
        public TimeSpan GlobeRotationDuration
        {
            get
            {
                return (TimeSpan)GetValue(GlobeRotationDurationProperty);
            }
            set
            {
                SetValue(GlobeRotationDurationProperty, value);
            }
        }
        #endregion

        #region RotateOnNullSelection DependencyProperty Support
        public static DependencyProperty RotateOnNullSelectionProperty = DependencyProperty.Register("RotateOnNullSelection",
            typeof(bool), typeof(AnimatedViewportGlobe), new PropertyMetadata(false, OnRotateNullSelectionChanged));
        public bool RotateOnNullSelection
        {
            get
            {
                return (bool)GetValue(RotateOnNullSelectionProperty);
            }
            set
            {
                SetValue(RotateOnNullSelectionProperty, value);
            }
        }
        /// <summary>
        /// Turning the flag on with no selection puts the camera straight at the spin position.
        /// RotateCamera then finds it already there and starts only the spin, with no five-second
        /// move. Turning the flag off starts no animation, and a running spin is left as it is.
        /// </summary>
        private static void OnRotateNullSelectionChanged(DependencyObject sender,
            DependencyPropertyChangedEventArgs e)
        {
            var c = (AnimatedViewportGlobe)sender;
            if ((bool)e.NewValue && c.SelectedLocation == null)
            {
                c.m_camera.Position = new Point3D(-c.MaximumCameraDistance, c.CameraRotateViewVerticalOffset, c.CameraRotateViewHorizontalOffset);
                c.RotateCamera();
            }
        }
        #endregion

        #region CameraRotateViewHorizontalOffset DependencyProperty Support
        public static DependencyProperty CameraRotateViewHorizontalOffsetProperty =
            DependencyProperty.Register("CameraRotateViewHorizontalOffset", typeof(double), typeof(AnimatedViewportGlobe),
            new PropertyMetadata(0.0, OnCameraRotateViewHorizontalOffsetChanged));

        public double CameraRotateViewHorizontalOffset
        {
        	get { return (double)GetValue(CameraRotateViewHorizontalOffsetProperty); }
        	set { SetValue(CameraRotateViewHorizontalOffsetProperty, value); }
        }

        /// <summary>
        /// The horizontal offset goes into the camera's Z at once only while spinning. Otherwise it
        /// is picked up by the next RotateCamera.
        /// </summary>
        private static void OnCameraRotateViewHorizontalOffsetChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
        	var c = (AnimatedViewportGlobe)sender;
        	if (c.IsRotating())
        	{
        		var p = c.m_camera.Position;
        		p.Z = (double)e.NewValue;
        		c.m_camera.Position = p;
        	}
        }

        #endregion
        #region CameraRotateViewVerticalOffset DependencyProperty Support
        public static DependencyProperty CameraRotateViewVerticalOffsetProperty =
            DependencyProperty.Register("CameraRotateViewVerticalOffset", typeof(double), typeof(AnimatedViewportGlobe),
            new PropertyMetadata(0.0, OnCameraRotateViewVerticalOffsetChanged));

        public double CameraRotateViewVerticalOffset
        {
        	get { return (double)GetValue(CameraRotateViewVerticalOffsetProperty); }
        	set { SetValue(CameraRotateViewVerticalOffsetProperty, value); }
        }

        /// <summary>
        /// The vertical offset maps to the camera's Y, under the same rule as the horizontal one.
        /// </summary>
        private static void OnCameraRotateViewVerticalOffsetChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
        	var c = (AnimatedViewportGlobe)sender;
        	if (c.IsRotating())
        	{
        		var p = c.m_camera.Position;
        		p.Y = (double)e.NewValue;
        		c.m_camera.Position = p;
        	}
        }
        #endregion
        private bool IsRotating()
        {
            return this.SelectedLocation == null && RotateOnNullSelection;
        }

        /// <summary>
        /// Takes IEnumerable so the Reset branch can pass the sender. Every element is cast to
        /// GlobeLocation, and markers are appended in enumeration order.
        /// </summary>
        private void AddLocationsGeometry(IEnumerable locations)
        {
            var children = m_mgLocations.Children;

            foreach (GlobeLocation location in locations)
            {
                children.Add(CreateGeometryForLocation(location));
            }
        }

        /// <summary>
        /// The brush and material are frozen with the location's colour at creation. A later colour
        /// change on the location shows only once its marker is rebuilt.
        /// </summary>
        private GeometryModel3D CreateGeometryForLocation(GlobeLocation location)
        {
            GeometryModel3D gm = new GeometryModel3D();
            gm.Geometry = MeshUtility.CreatePolygon(16);
            gm.Material = (DiffuseMaterial)new DiffuseMaterial(new SolidColorBrush(location.Color)).GetAsFrozen();
            
            gm.Transform = GetLocationTransform(location, TransformOptions.None);
            return gm;
        }

        /// <summary>
        /// Chooses which shared scale GetLocationTransform uses; AnimateScale picks the pulsing
        /// one.
        /// </summary>
        [Flags]
        private enum TransformOptions
        {
            None = 0,
            AnimateScale = 1,
        }

        /// <summary>
        /// Children of a Transform3DGroup apply in order. The mesh is scaled, turned a quarter turn
        /// about Y, and pushed one unit to -X, then rotated by -latitude about Z and by longitude
        /// about Y. For latitude 30 and longitude 45, the marker lands where the camera looks when
        /// m_rotateLatitude is -30 and m_rotateLongitude is 45.
        /// </summary>
        private Transform3DGroup GetLocationTransform(GlobeLocation location, TransformOptions options)
        {
            Transform3DGroup tg = new Transform3DGroup();
            if ((options & TransformOptions.AnimateScale)==TransformOptions.AnimateScale)
            {
                tg.Children.Add(m_scaleAnimatedCircles);
            }
            else
            {
                tg.Children.Add(m_scaleCircles);
            }

            tg.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(
                new Vector3D(0, 1, 0), 90)));

            tg.Children.Add(new TranslateTransform3D(c_fCircleDistance, 0.0, 0.0));

            tg.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(
                new Vector3D(0, 0, 1), -location.Latitude)));
            tg.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(
                new Vector3D(0, 1, 0), location.Longitude)));

            return tg;
        }

        /// <summary>
        /// Edits m_mgLocations in place for each action except Reset, which rebuilds all markers.
        /// </summary>
        void GlobeLocations_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // Each new item goes in at its index, so the markers keep the collection's
                    // order, and a selection's own marker stays last.
                    for (int i = 0; i < e.NewItems.Count; i++)
                    {
                        m_mgLocations.Children.Insert(e.NewStartingIndex + i, CreateGeometryForLocation((GlobeLocation)e.NewItems[i]));
                    }
                    break;

                // The markers follow the collection, so an index into it is an index of its marker.
                case NotifyCollectionChangedAction.Replace:
                    // Rebuilds the marker at the replaced index from the first new item.
                    m_mgLocations.Children[e.NewStartingIndex] = CreateGeometryForLocation((GlobeLocation)e.NewItems[0]);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    m_mgLocations.Children.RemoveAt(e.OldStartingIndex);
                    break;
                // Move takes the existing marker out and reinserts that same model at the new
                // index.
                case NotifyCollectionChangedAction.Move:
                    var gmMoved = m_mgLocations.Children[e.OldStartingIndex];
                    m_mgLocations.Children.RemoveAt(e.OldStartingIndex);
                    m_mgLocations.Children.Insert(e.NewStartingIndex, gmMoved);
                    break;
                // Reset rebuilds from the sender, which is the subscribed collection.
                case NotifyCollectionChangedAction.Reset:
                    m_mgLocations.Children.Clear();
                    AddLocationsGeometry((IEnumerable)sender);
                    break;
            }
        }

        /// <summary>
        /// Returns the selection's marker only when the selection is in GlobeLocations. A marker
        /// appended for an out-of-collection selection is not found, and null is returned.
        /// </summary>
        private GeometryModel3D GetSelectedGeometryModel()
        {
            GeometryModel3D returnValue = null;
            if (null != SelectedLocation && null != GlobeLocations)
            {
                int nIndex = GlobeLocations.IndexOf(SelectedLocation);
                if (nIndex >= 0)
                {
                    returnValue = (GeometryModel3D)m_mgLocations.Children[nIndex];
                }
            }

            return returnValue;
        }
    }
}
