/*
 * Models one elliptical arc drawn as a WPF Path. It keeps four points (start, end, apex and
 * centre) and two radii, and rebuilds a frozen StreamGeometry from them whenever they change,
 * always with rotation 0 and a counterclockwise sweep. DataToPoints reads geometry text, sorts the
 * arc as horizontal, vertical or nonstandard, and derives the apex and centre, then GetAngle turns
 * the endpoints into start and end angles. Handle drags run through HandleMove, Resize or
 * ResizeNonStandard, and EndResize, while typed values arrive through ChangeValue and are written
 * back to the XML nodes by UpdateValues. Device and world copies of the points and radii are kept
 * in step by WcToDvc and DvcToWc, and the arc is exported as XAML with anchor bindings, as SVG, or
 * as world-coordinate path text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;

namespace IconCtrl
{
	public class Path : Element
	{
		/// <summary>
		/// Geometry text last read from the element or from an Update node. GetData and GetWData
		/// check whether it ends in "Z".
		/// </summary>
		private string _data;

		/// <summary>
		/// Device points: [0] arc start, [1] arc end, [2] apex (one radius from the centre on the
		/// arc's bisector), [3] centre, which is also the Base handle.
		/// </summary>
		internal System.Windows.Point[] _points;

		/// <summary>
		/// The same four points in world coordinates. Only SetCoordinate and LoadXmlText create
		/// this array, and WcToDvc and DvcToWc need it to exist.
		/// </summary>
		internal System.Windows.Point[] _wpoints;

		/// <summary>
		/// True when the chord between start and end is vertical. The axis-specific code then works
		/// on Y instead of X.
		/// </summary>
		private bool _vertical;

		/// <summary>
		/// True when the chord is neither horizontal nor vertical, or the sweep is neither 180 nor
		/// circular. Such arcs are edited through radius handles and a dashed shadow ellipse.
		/// </summary>
		private bool _nonstandard;

		internal double _rx;

		internal double _ry;

		internal double _wrx;

		internal double _wry;

		/// <summary>
		/// Sweep in degrees from start to end, kept in 0..360. A value of 0 means no sweep is known
		/// yet, and DataToPoints then adopts the rotation slot of the data.
		/// </summary>
		internal double _angle;

		/// <summary>
		/// Start angle rounded to whole degrees, counted counterclockwise from +X with Y pointing
		/// up.
		/// </summary>
		internal int _startangle;

		internal int _endangle;

		/// <summary>
		/// Large-arc and sweep flags exactly as parsed from the data. GetData writes them back
		/// unchanged unless the sweep is 180.
		/// </summary>
		private int _large;

		private int _direction;

		private bool _closed;

		/// <summary>
		/// Large-arc flag passed to ArcTo. It is set by ChangeValue (sweep over 180) and by a Base
		/// drag.
		/// </summary>
		private bool _largearc;

		/// <summary>
		/// Set by a Base drag. The arc is then kept circular with equal radii, and its centre may
		/// sit off the chord.
		/// </summary>
		private bool _circular;

		/// <summary>
		/// Circle option: when set, changing one radius also changes the other.
		/// </summary>
		private bool _circle;

		/// <summary>
		/// Transparent copy of the geometry drawn behind the arc. Highlight strokes it gold.
		/// </summary>
		private System.Windows.Shapes.Path _back;

		/// <summary>
		/// Shape used only by the single-argument Polyline constructor and by Resize(Polyline).
		/// </summary>
		private System.Windows.Shapes.Path _path;

		private System.Windows.Shapes.Ellipse _shadow;

		/// <summary>
		/// Radii captured when handles are shown. EndResize divides by them to scale the endpoints,
		/// so they must be set before a nonstandard resize ends.
		/// </summary>
		private double _rxSaved;

		private double _rySaved;

		private Rect _rect;

		public bool Closed
		{
			get
			{
				return _closed;
			}
			set
			{
				// Only an actual change triggers a rebuild, so setting the same value again does
				// not regenerate the geometry.
				if (value != _closed)
				{
					_closed = value;
					Refresh();
				}
			}
		}

		public bool Circle
		{
			get
			{
				return _circle;
			}
			set
			{
				// Clearing the flag only stores it. Setting it snaps the arc to a circle around
				// the current centre.
				_circle = value;
				if (_circle)
				{
					// Takes the larger radius: rx 10 and ry 15 give 15 for both.
					double radius = ((!(_rx < _ry)) ? _rx : _ry);
					_rx = radius;
					_ry = radius;
					if (_vertical)
					{
						// Each endpoint keeps the side of the centre it was on, and moves to
						// exactly one radius away along the chord axis.
						if (_points[0].Y < _points[3].Y)
						{
							_points[0].Y = _points[3].Y - radius;
							_points[1].Y = _points[3].Y + radius;
						}
						else
						{
							_points[0].Y = _points[3].Y + radius;
							_points[1].Y = _points[3].Y - radius;
						}
						// The apex stays on its side of the centre, one radius out on the
						// perpendicular axis.
						if (_points[2].X < _points[3].X)
						{
							_points[2].X = _points[3].X - radius;
						}
						else
						{
							_points[2].X = _points[3].X + radius;
						}
					}
					else
					{
						if (_points[0].X < _points[3].X)
						{
							_points[0].X = _points[3].X - radius;
							_points[1].X = _points[3].X + radius;
						}
						else
						{
							_points[0].X = _points[3].X + radius;
							_points[1].X = _points[3].X - radius;
						}
						if (_points[2].Y < _points[3].Y)
						{
							_points[2].Y = _points[3].Y - radius;
						}
						else
						{
							_points[2].Y = _points[3].Y + radius;
						}
					}
					// The handles and the value nodes are refreshed too, since the endpoints, the
					// apex and both radii may all have moved.
					Refresh();
					RefreshHandles();
					UpdateValues();
				}
			}
		}

		/// <summary>
		/// Wraps an existing Path loaded from XAML. The geometry must be a StreamGeometry holding
		/// one arc; ExtractAnchors casts to it and parses its text.
		/// </summary>
		public Path(System.Windows.Shapes.Path path)
			: base(path)
		{
			// Five anchored slots, matching handles 0 to 4. AddHandles indexes _anchored[0..4].
			InitializeAnchored(5);
			ExtractAnchors();
			if (_data.EndsWith("z"))
			{
				_closed = true;
			}
			AddBack();
		}

		/// <summary>
		/// Builds a standalone black arc in _path. poly.Points[0] is the apex, [2] the start and
		/// [3] the end, and [1] is not read. Start (0,0), apex (10,10) and end (20,0) give rx 10
		/// and ry 10, so the arc counts as a circle with a 180 degree sweep.
		/// </summary>
		public Path(System.Windows.Shapes.Polyline poly)
		{
			_path = new System.Windows.Shapes.Path();
			_points = new System.Windows.Point[4];
			for (int i = 0; i < 4; i++)
			{
				_points[i] = default(System.Windows.Point);
			}
			_points[2].X = poly.Points[0].X;
			_points[2].Y = poly.Points[0].Y;
			_points[0].X = poly.Points[2].X;
			_points[0].Y = poly.Points[2].Y;
			_points[1].X = poly.Points[3].X;
			_points[1].Y = poly.Points[3].Y;
			// The radii are the offsets from the start to the apex. For a half arc with a
			// horizontal chord these are the half-chord and the bulge.
			_rx = Math.Abs(_points[0].X - _points[2].X);
			_ry = Math.Abs(_points[0].Y - _points[2].Y);
			_circle = _rx == _ry;
			_angle = 180.0;
			StreamGeometry streamGeometry = new StreamGeometry();
			streamGeometry.FillRule = FillRule.EvenOdd;
			StreamGeometryContext streamGeometryContext = streamGeometry.Open();
			try
			{
				streamGeometryContext.BeginFigure(new System.Windows.Point(_points[0].X, _points[0].Y), isFilled: true, isClosed: false);
				streamGeometryContext.ArcTo(new System.Windows.Point(_points[1].X, _points[1].Y), new System.Windows.Size(_rx, _ry), 0.0, _largearc, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: false);
			}
			finally
			{
				if (streamGeometryContext != null)
				{
					((IDisposable)streamGeometryContext).Dispose();
				}
			}
			streamGeometry.Freeze();
			_path.Data = streamGeometry;
			_path.Stroke = Brushes.Black;
			Children.Add(_path);
		}

		/// <summary>
		/// Same point layout as the constructor above. The arc can also be closed, is set as this
		/// element's shape, and is stroked with the mapped "Color" brush unless nomap is true.
		/// </summary>
		public Path(System.Windows.Shapes.Polyline poly, bool closed, bool nomap = false)
		{
			_closed = closed;
			System.Windows.Shapes.Path path = new System.Windows.Shapes.Path();
			_points = new System.Windows.Point[4];
			for (int i = 0; i < 4; i++)
			{
				_points[i] = default(System.Windows.Point);
			}
			_points[2].X = poly.Points[0].X;
			_points[2].Y = poly.Points[0].Y;
			_points[0].X = poly.Points[2].X;
			_points[0].Y = poly.Points[2].Y;
			_points[1].X = poly.Points[3].X;
			_points[1].Y = poly.Points[3].Y;
			_rx = Math.Abs(_points[0].X - _points[2].X);
			_ry = Math.Abs(_points[0].Y - _points[2].Y);
			_circle = _rx == _ry;
			_angle = 180.0;
			StreamGeometry streamGeometry = new StreamGeometry();
			streamGeometry.FillRule = FillRule.EvenOdd;
			StreamGeometryContext streamGeometryContext = streamGeometry.Open();
			try
			{
				streamGeometryContext.BeginFigure(new System.Windows.Point(_points[0].X, _points[0].Y), isFilled: true, closed);
				streamGeometryContext.ArcTo(new System.Windows.Point(_points[1].X, _points[1].Y), new System.Windows.Size(_rx, _ry), 0.0, _largearc, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: false);
			}
			finally
			{
				if (streamGeometryContext != null)
				{
					((IDisposable)streamGeometryContext).Dispose();
				}
			}
			streamGeometry.Freeze();
			path.Data = streamGeometry;
			if (nomap)
			{
				path.Stroke = Brushes.Black;
			}
			else
			{
				path.Stroke = MappedBrush("Color");
			}
			// SetElement must run before AddBack, since AddBack reads _element to copy its
			// geometry.
			SetElement(path);
			InitializeAnchored(5);
			AddBack();
		}

		/// <summary>
		/// Converts the start and end points into angles around the centre, with Y flipped so
		/// angles grow counterclockwise on screen. The Y offset is divided by ry/rx so that an
		/// ellipse is measured as a circle.
		/// </summary>
		private void GetAngle()
		{
			double ratio = 1.0;
			if (_rx != _ry)
			{
				ratio = _ry / _rx;
			}
			double dx = _points[0].X - _points[3].X;
			double dy = _points[3].Y - _points[0].Y;
			double angle = 0.0;
			// A near-zero Y offset uses atan(dy/dx) and adds 180 on the left side, so (-10,0) from
			// the centre gives 180. Otherwise the formula is 90 - atan(dx/dy), with 180 added
			// below the centre: dx 10 and dy -10 give 135 + 180 = 315.
			if (Math.Abs(dy) < 1.0)
			{
				angle = Math.Atan(dy / dx) / Math.PI * 180.0;
				if (dx < 0.0)
				{
					angle = 180.0 + angle;
				}
			}
			else
			{
				dy /= ratio;
				angle = 90.0 - Math.Atan(dx / dy) / Math.PI * 180.0;
				if (dy < 0.0)
				{
					angle = 180.0 + angle;
				}
			}
			// Rounds to the nearest whole degree: 44.6 becomes 45.
			_startangle = (int)(angle + 0.5);
			dx = _points[1].X - _points[3].X;
			dy = _points[3].Y - _points[1].Y;
			if (Math.Abs(dy) < 1.0)
			{
				angle = Math.Atan(dy / dx) / Math.PI * 180.0;
				if (dx < 0.0)
				{
					angle = 180.0 + angle;
				}
			}
			else
			{
				dy /= ratio;
				angle = 90.0 - Math.Atan(dx / dy) / Math.PI * 180.0;
				if (dy < 0.0)
				{
					angle = 180.0 + angle;
				}
			}
			_endangle = (int)(angle + 0.5);
			// The sweep wraps as in ChangeValue, so start 350 and end 10 give 20.
			_angle = _endangle - _startangle;
			if (_angle < 0.0)
			{
				_angle += 360.0;
			}
		}

		protected override void AddBack()
		{
			// _element must already be a Shapes.Path.
			System.Windows.Shapes.Path path = (System.Windows.Shapes.Path)_element;
			_back = new System.Windows.Shapes.Path();
			_back.Data = path.Data;
			_back.StrokeThickness = _thickness;
			_back.Stroke = Brushes.Transparent;
			// Inserted at index 0 so it draws behind the visible arc. Refresh, Move and Resize
			// keep its Data in step with the arc.
			base.Children.Insert(0, _back);
		}

		public override void ShowHandles(bool bShow)
		{
			base.ShowHandles(bShow);
			// Only nonstandard arcs use the shadow. Showing the handles adds it once and records
			// the radii that EndResize scales from, and hiding them removes it.
			if (_nonstandard && _shadow != null)
			{
				if (bShow)
				{
					if (_shadow.Parent == null)
					{
						Children.Add(_shadow);
					}
					_rxSaved = _rx;
					_rySaved = _ry;
				}
				else if (Children.IndexOf(_shadow) >= 0)
				{
					Children.Remove(_shadow);
				}
			}
		}

		/// <summary>
		/// Creates the shadow once as a red dashed ellipse (3 on, 3 off), then places it to cover
		/// the whole ellipse around the centre, so a nonstandard arc shows the curve it lies on.
		/// </summary>
		private void AddShadow()
		{
			if (_shadow == null)
			{
				_shadow = new System.Windows.Shapes.Ellipse();
				_shadow.Stroke = Brushes.Red;
				DoubleCollection doubleCollection = new DoubleCollection();
				doubleCollection.Add(3.0);
				doubleCollection.Add(3.0);
				_shadow.StrokeDashArray = doubleCollection;
			}
			Canvas.SetLeft(_shadow, _points[3].X - _rx);
			Canvas.SetTop(_shadow, _points[3].Y - _ry);
			_shadow.Width = _rx * 2.0;
			_shadow.Height = _ry * 2.0;
		}

		/// <summary>
		/// Takes the first three entries of x and y as world start, end and apex. The world centre
		/// starts at (0,0), and the world radii come from the start-to-apex offsets, as in the
		/// Polyline constructors.
		/// </summary>
		public override void SetCoordinate(ref List<double> x, ref List<double> y)
		{
			_wpoints = new System.Windows.Point[4];
			for (int i = 0; i < 3; i++)
			{
				_wpoints[i] = new System.Windows.Point(x[i], y[i]);
			}
			_wpoints[3] = default(System.Windows.Point);
			_wrx = Math.Abs(_wpoints[0].X - _wpoints[2].X);
			_wry = Math.Abs(_wpoints[0].Y - _wpoints[2].Y);
		}

		public override void Highlight(bool bOn, Handle handle)
		{
			if (bOn)
			{
				_back.Stroke = Brushes.Gold;
			}
			else
			{
				_back.Stroke = Brushes.Transparent;
			}
		}

		private void ExtractAnchors()
		{
			// The cast requires the element's Data to be a StreamGeometry.
			System.Windows.Shapes.Path path = (System.Windows.Shapes.Path)_element;
			StreamGeometry streamGeometry = (StreamGeometry)path.Data;
			// With the invariant format the text uses '.' for decimals and ',' between numbers,
			// which DataToPoints splits on.
			_data = streamGeometry.ToString(CultureInfo.InvariantCulture.NumberFormat);
			_points = new System.Windows.Point[4];
			for (int i = 0; i < 4; i++)
			{
				_points[i] = default(System.Windows.Point);
			}
			// Refills all four points and the radii, and also reclassifies the arc and recomputes
			// its angles.
			DataToPoints(_data, ref _points);
			UpdateValues();
		}

		/// <summary>
		/// Parses "M x,y A rx,ry,rot,large,sweep,x,y [z]". When world is true, the radii go to _wrx
		/// and _wry instead of _rx and _ry. It sets the start and end, then derives the apex and
		/// centre by chord orientation, and ends by recomputing the start and end angles.
		/// </summary>
		private void DataToPoints(string data, ref System.Windows.Point[] points, bool world = false)
		{
			// Separators can produce empty tokens. NextToken skips those, so the numbers are read
			// strictly in order.
			string[] token = data.Split(new char[4] { ',', 'M', 'A', 'z' });
			int ith = 0;
			points[0].X = double.Parse(NextToken(ref token, ref ith), CultureInfo.InvariantCulture.NumberFormat);
			points[0].Y = double.Parse(NextToken(ref token, ref ith), CultureInfo.InvariantCulture.NumberFormat);
			double rx;
			double ry;
			if (world)
			{
				rx = (_wrx = double.Parse(NextToken(ref token, ref ith), CultureInfo.InvariantCulture.NumberFormat));
				ry = (_wry = double.Parse(NextToken(ref token, ref ith), CultureInfo.InvariantCulture.NumberFormat));
			}
			else
			{
				rx = (_rx = double.Parse(NextToken(ref token, ref ith), CultureInfo.InvariantCulture.NumberFormat));
				ry = (_ry = double.Parse(NextToken(ref token, ref ith), CultureInfo.InvariantCulture.NumberFormat));
			}
			// The rotation slot carries the sweep, which GetWData writes there. It is adopted only
			// while no sweep is known.
			double rotation = double.Parse(NextToken(ref token, ref ith), CultureInfo.InvariantCulture.NumberFormat);
			if (rotation != 0.0 && _angle == 0.0)
			{
				_angle = rotation;
			}
			_large = int.Parse(NextToken(ref token, ref ith));
			_largearc = _large == 1;
			_direction = int.Parse(NextToken(ref token, ref ith));
			points[1].X = double.Parse(NextToken(ref token, ref ith), CultureInfo.InvariantCulture.NumberFormat);
			points[1].Y = double.Parse(NextToken(ref token, ref ith), CultureInfo.InvariantCulture.NumberFormat);
			double offset;
			// A horizontal chord (Y within 0.01) gives a standard arc only when it is a half arc
			// or has been made circular.
			if (Math.Abs(points[0].Y - points[1].Y) < 0.01 && (_angle == 180.0 || _circular))
			{
				_vertical = false;
				_nonstandard = false;
				points[2].X = (points[0].X + points[1].X) / 2.0;
				points[3].X = points[2].X;
				if (_circular)
				{
					// The distance from the centre to the chord is r·cos(sweep/2): r 10 and a 120
					// degree sweep give 5. A large arc puts the centre on the other side of the
					// chord.
					offset = ry * Math.Cos(_angle * 0.5 * Math.PI / 180.0);
					if (_large == 1)
					{
						offset = 0.0 - offset;
					}
					if (points[1].X > points[0].X)
					{
						points[3].Y = points[0].Y - offset;
						points[2].Y = points[3].Y + ry;
					}
					else
					{
						points[3].Y = points[0].Y + offset;
						points[2].Y = points[3].Y - ry;
					}
				}
				else
				{
					// For a half arc the centre is the chord midpoint, and the apex is one radius
					// away on the side the counterclockwise sweep bulges to. Start (0,0), end
					// (20,0) and ry 10 give apex (10,10).
					points[2].Y = ((!(points[0].X < points[1].X)) ? (points[0].Y - ry) : (points[0].Y + ry));
					points[3].Y = points[0].Y;
				}
			}
			else if (Math.Abs(points[0].X - points[1].X) < 0.01 && (_angle == 180.0 || _circular))
			{
				_vertical = true;
				_nonstandard = false;
				points[2].Y = (points[0].Y + points[1].Y) / 2.0;
				points[3].Y = points[2].Y;
				if (_circular)
				{
					offset = rx * Math.Cos(_angle * 0.5 * Math.PI / 180.0);
					if (_large == 1)
					{
						offset = 0.0 - offset;
					}
					if (points[1].Y < points[0].Y)
					{
						points[3].X = points[0].X - offset;
						points[2].X = points[3].X + rx;
					}
					else
					{
						points[3].X = points[0].X + offset;
						points[2].X = points[3].X - rx;
					}
				}
				else
				{
					points[2].X = ((!(points[0].Y > points[1].Y)) ? (points[0].X - rx) : (points[0].X + rx));
					points[3].X = points[0].X;
				}
			}
			else
			{
				// Handles are cleared only on the first switch into nonstandard mode, because that
				// mode uses a different set of handles.
				if (!_nonstandard)
				{
					ClearHandles();
				}
				_nonstandard = true;
				CalcCenterPoint();
				AddShadow();
			}
			// Runs in every case, so the start and end angles always match the new points.
			GetAngle();
		}

		/// <summary>
		/// Advances past empty tokens and returns the next one, leaving ith just after it.
		/// </summary>
		private string NextToken(ref string[] token, ref int ith)
		{
			while (string.IsNullOrEmpty(token[ith]))
			{
				ith++;
			}
			return token[ith++];
		}

		/// <summary>
		/// Finds the centre of a nonstandard arc from its two endpoints and its radii. The Y axis
		/// is scaled by ry/rx so the ellipse can be treated as a circle of radius rx. chordangle is
		/// the chord direction, and offsetangle is the angle from the chord to the centre.
		/// </summary>
		private void CalcCenterPoint()
		{
			double radius = _rx;
			double ratio = 1.0;
			if (_rx != _ry)
			{
				ratio = _ry / _rx;
			}
			double chordangle = 0.0;
			if (Math.Abs(_points[0].X - _points[1].X) < 1E-05)
			{
				if (_points[0].Y < _points[1].Y)
				{
					chordangle = 90.0;
				}
				else
				{
					chordangle = -90.0;
				}
			}
			else
			{
				chordangle = Math.Atan((_points[1].Y - _points[0].Y) / ratio / (_points[1].X - _points[0].X)) * 180.0 / Math.PI;
				if (_points[0].X > _points[1].X)
				{
					chordangle += 180.0;
				}
			}
			double offsetangle;
			if (_angle != 0.0)
			{
				// With a known sweep, the centre lies at 90 - (360 - sweep)/2 from the chord. A
				// 180 sweep gives 0, so for start (0,0), end (12,16) and r 10 the centre is (6,8).
				offsetangle = 90.0 - (360.0 - _angle) / 2.0;
			}
			else
			{
				// Without a sweep, the offset comes from the chord alone. A half-chord of 6 with r
				// 10 gives -acos(0.6), about -53 degrees.
				double halfchord = Math.Sqrt((_points[1].X - _points[0].X) * (_points[1].X - _points[0].X) + (_points[1].Y - _points[0].Y) / ratio * ((_points[1].Y - _points[0].Y) / ratio)) / 2.0;
				offsetangle = 0.0 - Math.Acos(halfchord / radius) * 180.0 / Math.PI;
			}
			double angle = offsetangle + chordangle;
			double dx = 0.0;
			double dy = 0.0;
			// Near ±90 degrees the Y offset is set exactly, which avoids a tiny X offset from cos
			// rounding. The ratio maps the circle offset back onto the ellipse.
			if (Math.Abs(Math.Abs(angle) - 90.0) < 0.01)
			{
				dx = 0.0;
				dy = ((!(angle < 0.0)) ? (radius * ratio) : (0.0 - radius * ratio));
			}
			else
			{
				dx = radius * Math.Cos(angle * Math.PI / 180.0);
				dy = radius * Math.Sin(angle * Math.PI / 180.0) * ratio;
			}
			_points[3].X = _points[0].X + dx;
			_points[3].Y = _points[0].Y + dy;
		}

		public override bool GetCenterPoint(out double x, out double y)
		{
			x = _points[3].X;
			y = _points[3].Y;
			return true;
		}

		public override void Modify(string command, double cx, double cy)
		{
			// Only the endpoints are transformed. AddHandles later rebuilds the apex and centre
			// from the new geometry. RotLeft maps (cx+10, cy) to (cx, cy-10), which is a quarter
			// turn counterclockwise on screen.
			for (int i = 0; i < 2; i++)
			{
				double x = _points[i].X;
				double y = _points[i].Y;
				switch (command)
				{
				case "RotLeft":
				case "RotRight":
				{
					double dx = x - cx;
					double dy = y - cy;
					if (command == "RotLeft")
					{
						x = cx + dy;
						y = cy - dx;
					}
					else
					{
						x = cx - dy;
						y = cy + dx;
					}
					break;
				}
				case "FlipX":
					x = cx - (x - cx);
					break;
				case "FlipY":
					y = cy - (y - cy);
					break;
				}
				_points[i].X = x;
				_points[i].Y = y;
			}
			switch (command)
			{
			case "RotLeft":
			case "RotRight":
			{
				// A quarter turn swaps the horizontal and vertical extents, so the radii swap with
				// it.
				double rx = _rx;
				_rx = _ry;
				_ry = rx;
				break;
			}
			case "FlipX":
			case "FlipY":
			{
				// A mirror reverses orientation. Swapping start and end keeps the fixed
				// counterclockwise sweep drawing the mirrored arc instead of the opposite bulge.
				double x2 = _points[0].X;
				double y2 = _points[0].Y;
				_points[0].X = _points[1].X;
				_points[0].Y = _points[1].Y;
				_points[1].X = x2;
				_points[1].Y = y2;
				break;
			}
			}
			Refresh();
			RefreshHandles();
			UpdateValues();
		}

		public override void AddHandles()
		{
			// Re-reads the geometry first, so the handles sit on the apex and centre of the
			// current shape.
			ExtractAnchors();
			if (!_nonstandard)
			{
				for (int i = 0; i < 3; i++)
				{
					// A circular arc has no apex handle, because a Base drag removes handles 2 and
					// 4.
					if (!_circular || i != 2)
					{
						AddHandle(i.ToString(), _points[i].X, _points[i].Y, _anchored[i]);
					}
				}
			}
			AddHandle("Base", _points[3].X, _points[3].Y, _anchored[3]);
			// Nonstandard arcs get radius handles: 0 at the right extreme, 1 at the top and 4 at
			// the corner. ResizeNonStandard reads them in the same way.
			if (_nonstandard)
			{
				AddHandle("0", _points[3].X + _rx, _points[3].Y, _anchored[0]);
				AddHandle("1", _points[3].X, _points[3].Y - _ry, _anchored[1]);
				AddHandle("4", _points[3].X + _rx, _points[3].Y - _ry, _anchored[4]);
			}
			else if (_vertical)
			{
				if (_points[0].Y < _points[1].Y)
				{
					AddHandle("4", _points[2].X, _points[0].Y, _anchored[4]);
				}
				else
				{
					AddHandle("4", _points[2].X, _points[1].Y, _anchored[4]);
				}
			}
			else if (_points[0].X > _points[1].X)
			{
				AddHandle("4", _points[0].X, _points[2].Y, _anchored[4]);
			}
			else
			{
				AddHandle("4", _points[1].X, _points[2].Y, _anchored[4]);
			}
		}

		public override XmlNode GetXml(XmlDocument doc)
		{
			string stroke = GetStroke();
			string fill = GetFill("Path");
			// base.GetXml must already have created the checkbox1 and checkbox2 attributes, since
			// only their values are set here.
			XmlNode xml = base.GetXml(doc);
			AddAttribute(xml, "type", "Arc");
			AddElement(xml, "Stroke", "None");
			int si = MatchProperty(doc, "Stroke", stroke);
			AddAttribute(xml, "stroke", si.ToString());
			int fi = MatchProperty(doc, "Fill", fill);
			AddAttribute(xml, "fill", fi.ToString());
			AddAttribute(xml, "arrowactive", "Collapsed");
			AddAttribute(xml, "pointactive", "Collapsed");
			AddPositionNode();
			AddAttribute(xml, "startangle", _startangle.ToString());
			AddAttribute(xml, "endangle", _endangle.ToString());
			// value1 to value4 hold the centre X and Y and then rx and ry. ChangeValue handles the
			// names Value1 to Value4 in the same order.
			AddAttribute(_positionnode, "var1", "CX");
			AddAttribute(_positionnode, "value1", _points[3].X.ToString());
			AddAttribute(_positionnode, "var2", "CY");
			AddAttribute(_positionnode, "value2", _points[3].Y.ToString());
			AddAttribute(_positionnode, "var3", "RX");
			AddAttribute(_positionnode, "value3", _rx.ToString());
			AddAttribute(_positionnode, "var4", "RY");
			AddAttribute(_positionnode, "value4", _ry.ToString());
			xml.Attributes["checkbox1"].Value = "Closed";
			AddAttribute(xml, "check1", _closed.ToString());
			xml.Attributes["checkbox2"].Value = "Circle";
			AddAttribute(xml, "check2", _circle.ToString());
			return xml;
		}

		public override void Update(XmlNode node)
		{
			_data = GetString(node, "Data");
			// Space-separated data is turned into the comma form that DataToPoints splits on.
			_data = _data.Replace(' ', ',');
			DataToPoints(_data, ref _points);
			Refresh();
			base.Update(node);
		}

		/// <summary>
		/// Rebuilds the geometry from the current points and radii. The new frozen geometry is
		/// shared by the visible path and the highlight copy.
		/// </summary>
		private void Refresh()
		{
			System.Windows.Shapes.Path path = (System.Windows.Shapes.Path)_element;
			StreamGeometry streamGeometry = new StreamGeometry();
			streamGeometry.FillRule = FillRule.EvenOdd;
			using (StreamGeometryContext streamGeometryContext = streamGeometry.Open())
			{
				streamGeometryContext.BeginFigure(new System.Windows.Point(_points[0].X, _points[0].Y), isFilled: true, _closed);
				streamGeometryContext.ArcTo(new System.Windows.Point(_points[1].X, _points[1].Y), new System.Windows.Size(_rx, _ry), 0.0, _largearc, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: false);
			}
			streamGeometry.Freeze();
			path.Data = streamGeometry;
			_back.Data = streamGeometry;
			UpdateValues();
		}

		public override void UpdateValues(double dx = 0.0, double dy = 0.0)
		{
			// Both nodes exist only after GetXml, so until then this does nothing. dx and dy shift
			// only the displayed centre.
			if (_positionnode != null && _datanode != null)
			{
				_datanode.Attributes["startangle"].Value = _startangle.ToString();
				_datanode.Attributes["endangle"].Value = _endangle.ToString();
				_positionnode.Attributes["value1"].Value = (_points[3].X + dx).ToString();
				_positionnode.Attributes["value2"].Value = (_points[3].Y + dy).ToString();
				_positionnode.Attributes["value3"].Value = _rx.ToString();
				_positionnode.Attributes["value4"].Value = _ry.ToString();
			}
		}

		public override string ChangeValue(string name, string value)
		{
			double val = 0.0;
			// Text that fails to parse leaves val at 0. For the radii that is rejected below, and
			// for the other names 0 is used.
			double.TryParse(value, out val);
			if ((name == "Value3" || name == "Value4") && val <= 0.0)
			{
				string arg = name == "Value3" ? "RX" : "RY";
				// The stored values are written back unchanged, and the message is returned. An
				// empty string means success.
				UpdateValues();
				return $"{arg} must be positive.";
			}
			if (name == "Value1")
			{
				// Both endpoints shift by the gap between the typed X and the current centre X.
				double dx = val - _points[3].X;
				_points[0].X += dx;
				_points[1].X += dx;
			}
			else if (name == "Value2")
			{
				double dy = val - _points[3].Y;
				_points[0].Y += dy;
				_points[1].Y += dy;
			}
			else if (name == "Value3")
			{
				double delta = val - _rx;
				// On a horizontal chord each endpoint moves out by the change. rx 10→15 with start
				// 0 and end 20 gives start -5 and end 25.
				if (Math.Abs(_points[0].Y - _points[1].Y) < 1E-05)
				{
					if (_points[0].X < _points[1].X)
					{
						_points[0].X -= delta;
						_points[1].X += delta;
					}
					else
					{
						_points[0].X += delta;
						_points[1].X -= delta;
					}
				}
				_rx = val;
				if (_circle)
				{
					_ry = val;
					if (Math.Abs(_points[0].X - _points[1].X) < 1E-05)
					{
						if (_points[0].Y < _points[1].Y)
						{
							_points[0].Y -= delta;
							_points[1].Y += delta;
						}
						else
						{
							_points[0].Y += delta;
							_points[1].Y -= delta;
						}
					}
				}
			}
			else if (name == "Value4")
			{
				double delta = val - _ry;
				if (Math.Abs(_points[0].X - _points[1].X) < 1E-05)
				{
					if (_points[0].Y < _points[1].Y)
					{
						_points[0].Y -= delta;
						_points[1].Y += delta;
					}
					else
					{
						_points[0].Y += delta;
						_points[1].Y -= delta;
					}
				}
				_ry = val;
				if (_circle)
				{
					_rx = val;
					if (Math.Abs(_points[0].Y - _points[1].Y) < 1E-05)
					{
						if (_points[0].X < _points[1].X)
						{
							_points[0].X -= delta;
							_points[1].X += delta;
						}
						else
						{
							_points[0].X += delta;
							_points[1].X -= delta;
						}
					}
				}
			}
			else if (name == "StartAngle" || name == "EndAngle")
			{
				// The value is normalised to 0..360 and rounded: -30 becomes 330, and 359.7 rounds
				// to 360.
				while (val < 0.0)
				{
					val += 360.0;
				}
				while (val >= 360.0)
				{
					val -= 360.0;
				}
				int angle = (int)(val + 0.5);
				if (name == "StartAngle")
				{
					_startangle = angle;
				}
				else
				{
					_endangle = angle;
				}
				_angle = _endangle - _startangle;
				if (_angle < 0.0)
				{
					_angle += 360.0;
				}
				// A sweep over 180 degrees needs the large arc. Start 350 and end 10 give a sweep
				// of 20, so a small arc.
				_largearc = _angle > 180.0;
				if (name == "StartAngle")
				{
					// The point is placed on the ellipse, with Y subtracted because screen Y grows
					// downward. Start 90, centre (50,50) and ry 20 give (50,30).
					double rad = _startangle / 180.0 * Math.PI;
					_points[0].X = _points[3].X + _rx * Math.Cos(rad);
					_points[0].Y = _points[3].Y - _ry * Math.Sin(rad);
				}
				else
				{
					double rad = _endangle / 180.0 * Math.PI;
					_points[1].X = _points[3].X + _rx * Math.Cos(rad);
					_points[1].Y = _points[3].Y - _ry * Math.Sin(rad);
				}
			}
			Refresh();
			RefreshHandles();
			return "";
		}

		public override string GenXaml(bool bCurrent, bool ResolveAnchor, double offx = 0.0, double offy = 0.0, bool independent = false)
		{
			string text = "";
			bool anchored = false;
			string multiparam = "";
			bool multibinding = false;
			// Anchors on handle 4 and on Base turn into bindings on a scale and on a translation.
			// The Path is then wrapped in a Canvas that carries them.
			if (ResolveAnchor)
			{
				string translatex = "0";
				string translatey = "0";
				string scale = null;
				foreach (Handle handle in _handles)
				{
					if (handle.Anchor == null)
					{
						continue;
					}
					anchored = true;
					Anchor anchor = handle.Anchor;
					if (handle.ID != "Base")
					{
						// An X anchor on corner handle 4 scales the arc uniformly about its centre
						// by the bound value over rx. rx 20, conversion "w" and offset 5 give
						// "(5+w)/20".
						if (handle.ID == "4" && anchor.Direction == 2)
						{
							string xparam = anchor.GetParam("xparam");
							string xconv = anchor.GetParam("xconv").Replace(' ', '_');
							handle.GetOffset(out var x, out var _);
							if (x != 0.0)
							{
								xconv = x.ToString(CultureInfo.InvariantCulture.NumberFormat) + "+" + xconv;
							}
							// A comma-separated parameter list needs a MultiBinding element
							// instead of an inline binding.
							if (xparam.Contains(','))
							{
								multibinding = true;
								multiparam = xparam;
								scale = "(" + xconv + ")/" + _rx.ToString(CultureInfo.InvariantCulture.NumberFormat);
							}
							else
							{
								scale = "{Binding XPath=" + xparam + ",Converter={StaticResource Calc},ConverterParameter=(" + xconv + ")/" + _rx.ToString(CultureInfo.InvariantCulture.NumberFormat) + "}";
							}
						}
					}
					else if (anchor.Direction == 1)
					{
						string yparam = anchor.GetParam("yparam");
						string yconv = anchor.GetParam("yconv").Replace(' ', '_');
						if (_points[3].Y != 0.0)
						{
							// The centre is negated before it is appended, as in the X branch.
							yconv = "(" + yconv + ")+" + (-_points[3].Y).ToString(CultureInfo.InvariantCulture.NumberFormat);
						}
						translatey = "{Binding XPath=" + yparam + ",Converter={StaticResource Calc},ConverterParameter=" + yconv + "}";
					}
					else if (anchor.Direction == 2)
					{
						string xparam = anchor.GetParam("xparam");
						string xconv = anchor.GetParam("xconv").Replace(' ', '_');
						if (_points[3].X != 0.0)
						{
							xconv = "(" + xconv + ")+" + (-_points[3].X).ToString(CultureInfo.InvariantCulture.NumberFormat);
						}
						translatex = "{Binding XPath=" + xparam + ",Converter={StaticResource Calc},ConverterParameter=" + xconv + "}";
					}
				}
				if (anchored)
				{
					text += "<Canvas>";
					text += "<Canvas.RenderTransform>";
					text += "<TransformGroup>";
					// The scale comes before the translation in the group, so scaling happens
					// around the arc's own centre before the arc is moved.
					if (scale != null)
					{
						if (multibinding)
						{
							text = text + "<ScaleTransform CenterX=\"" + _points[3].X.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" CenterY=\"" + _points[3].Y.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\">";
							text += "<ScaleTransform.ScaleX>";
							text += MultiBinding(multiparam, scale);
							text += "</ScaleTransform.ScaleX>";
							text += "<ScaleTransform.ScaleY>";
							text += MultiBinding(multiparam, scale);
							text += "</ScaleTransform.ScaleY>";
							text += "</ScaleTransform>";
						}
						else
						{
							text = text + "<ScaleTransform ScaleX=\"" + scale + "\" ScaleY=\"" + scale + "\" CenterX=\"" + _points[3].X.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\" CenterY=\"" + _points[3].Y.ToString(CultureInfo.InvariantCulture.NumberFormat) + "\"/>";
						}
					}
					// Centre Y 40 and conversion "y" give "(y)+-40". The translation is the bound
					// value minus the centre, which puts the centre at that value.
					text = text + "<TranslateTransform X=\"" + translatex + "\" Y=\"" + translatey + "\"/>";
					text += "</TransformGroup>";
					text += "</Canvas.RenderTransform>";
				}
			}
			text += "<Path ";
			text += SaveVisibility();
			text = text + " Data=\"" + GetData() + "\"";
			text += SimpleProperty();
			text += ">";
			text += GradientFill("Path");
			text += "</Path>";
			if (anchored)
			{
				text += "</Canvas>";
			}
			return text;
		}

		public override string GenSvg()
		{
			string text = "";
			string radial = null;
			// Fill names are checked in the order Bottom, Top, Left, Right. A match points the
			// fill at a gradient of that id, which the path does not define itself.
			if (_fill.Contains("Bottom"))
			{
				radial = "bottomradial";
			}
			else if (_fill.Contains("Top"))
			{
				radial = "topradial";
			}
			else if (_fill.Contains("Left"))
			{
				radial = "leftradial";
			}
			else if (_fill.Contains("Right"))
			{
				radial = "rightradial";
			}
			text += "<path ";
			text = text + "d=\"" + GetData() + "\" ";
			if (radial != null)
			{
				text += "stroke=\"none\" ";
				text = text + "fill=\"url(#" + radial + ")\" ";
			}
			else
			{
				// Without a radial fill only a black stroke is written, with no fill attribute.
				text += "stroke=\"black\" ";
			}
			return text + "/>";
		}

		public override string GenXmlText()
		{
			string text = "<Path";
			// Unlike GenXaml, this uses world coordinates, and LoadXmlText reads the same form
			// back.
			text = text + " Data=\"" + GetWData() + "\"";
			text += SimpleProperty();
			return text + ">" + "</Path>";
		}

		public override void LoadXmlText(string xml)
		{
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(xml);
			string data = xmlDocument.DocumentElement.Attributes["Data"].Value;
			data = data.Replace(' ', ',');
			_wpoints = new System.Windows.Point[4];
			for (int i = 0; i < 4; i++)
			{
				_wpoints[i] = default(System.Windows.Point);
			}
			// The world flag sends the radii to _wrx and _wry. The start and end go to _wpoints,
			// and so do the apex and centre for axis-aligned arcs.
			DataToPoints(data, ref _wpoints, world: true);
		}

		private string GetData()
		{
			string text = "M " + _points[0].X.ToString(CultureInfo.InvariantCulture.NumberFormat) + "," + _points[0].Y.ToString(CultureInfo.InvariantCulture.NumberFormat);
			text = text + " A " + _rx.ToString(CultureInfo.InvariantCulture.NumberFormat) + "," + _ry.ToString(CultureInfo.InvariantCulture.NumberFormat);
			// Device data always uses rotation 0. A half arc gets zero flags, and other arcs keep
			// their parsed flags.
			if (_angle != 180.0)
			{
				text = text + " 0 " + _large + " " + _direction + " ";
			}
			else
			{
				text += " 0 0 0 ";
			}
			text = text + _points[1].X.ToString(CultureInfo.InvariantCulture.NumberFormat) + "," + _points[1].Y.ToString(CultureInfo.InvariantCulture.NumberFormat);
			if (_data.EndsWith("Z") || _closed)
			{
				text += " z";
			}
			return text;
		}

		private string GetWData()
		{
			string text = "M " + _wpoints[0].X.ToString(CultureInfo.InvariantCulture.NumberFormat) + "," + _wpoints[0].Y.ToString(CultureInfo.InvariantCulture.NumberFormat);
			text = text + " A " + _wrx.ToString(CultureInfo.InvariantCulture.NumberFormat) + "," + _wry.ToString(CultureInfo.InvariantCulture.NumberFormat);
			if (_angle != 180.0)
			{
				// The sweep is written into the rotation slot, where DataToPoints picks it up
				// again. A half arc writes 180.
				text = text + " " + _angle.ToString(CultureInfo.InvariantCulture.NumberFormat) + " " + _large + " " + _direction + " ";
			}
			else
			{
				text += " 180 0 0 ";
			}
			text = text + _wpoints[1].X.ToString(CultureInfo.InvariantCulture.NumberFormat) + "," + _wpoints[1].Y.ToString(CultureInfo.InvariantCulture.NumberFormat);
			if (_data.EndsWith("Z") || _closed)
			{
				text += " z";
			}
			return text;
		}

		public override void GetBasePoint(out double x, out double y)
		{
			x = _points[0].X;
			y = _points[0].Y;
		}

		public override void GetField(ref double minx, ref double maxx, ref double miny, ref double maxy)
		{
			// Measured again, since moves, resizes and typed values change the arc.
			_rect = ((System.Windows.Shapes.Path)_element).Data.GetOutlinedPathGeometry().Bounds;
			// The bounds are only widened: passing large minima and small maxima returns this
			// arc's box.
			if (_rect.Left < minx)
			{
				minx = _rect.Left;
			}
			if (_rect.Right > maxx)
			{
				maxx = _rect.Right;
			}
			if (_rect.Top < miny)
			{
				miny = _rect.Top;
			}
			if (_rect.Bottom > maxy)
			{
				maxy = _rect.Bottom;
			}
		}

		public override void Move(double dx, double dy)
		{
			// The geometry is built from the shifted points before the stored points move.
			System.Windows.Shapes.Path path = (System.Windows.Shapes.Path)_element;
			StreamGeometry streamGeometry = new StreamGeometry();
			streamGeometry.FillRule = FillRule.EvenOdd;
			using (StreamGeometryContext streamGeometryContext = streamGeometry.Open())
			{
				streamGeometryContext.BeginFigure(new System.Windows.Point(_points[0].X + dx, _points[0].Y + dy), isFilled: true, _closed);
				streamGeometryContext.ArcTo(new System.Windows.Point(_points[1].X + dx, _points[1].Y + dy), new System.Windows.Size(_rx, _ry), 0.0, _largearc, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: false);
			}
			streamGeometry.Freeze();
			path.Data = streamGeometry;
			_back.Data = streamGeometry;
			// Only start, end and apex are shifted. AddHandles re-reads the new geometry, which
			// recomputes the centre and places the handles.
			for (int i = 0; i < 3; i++)
			{
				_points[i].X += dx;
				_points[i].Y += dy;
			}
			AddHandles();
			base.Move(dx, dy);
		}

		public override void Resize(ref string handle, double x, double y)
		{
			if (_nonstandard)
			{
				ResizeNonStandard(ref handle, x, y);
				return;
			}
			// Coordinates are converted before any comparison with the stored points.
			RevConvCoord(ref x, ref y);
			System.Windows.Shapes.Path path = (System.Windows.Shapes.Path)_element;
			if (handle == "Base")
			{
				// Dragging Base turns the arc into a circular one whose centre is the dragged
				// point. The apex and corner handles no longer apply.
				_circular = true;
				_circle = false;
				RemoveHandle("2");
				RemoveHandle("4");
				double halfchord;
				double offset;
				if (_vertical)
				{
					// Large arc when the centre is nearer to the apex than the chord is: chord at
					// y 0, apex at 10 and centre at 3 give |3-10| = 7 < 10, so more than half the
					// circle is drawn.
					_largearc = Math.Abs(x - _points[2].X) < Math.Abs(_points[2].X - _points[0].X);
					halfchord = Math.Abs(_points[2].Y - _points[0].Y);
					offset = Math.Abs(x - _points[0].X);
				}
				else
				{
					_largearc = Math.Abs(y - _points[2].Y) < Math.Abs(_points[2].Y - _points[0].Y);
					halfchord = Math.Abs(_points[2].X - _points[0].X);
					offset = Math.Abs(y - _points[0].Y);
				}
				// Radius √(h²+o²) and sweep 2·(90 - atan(o/h)): half-chord 10 and offset 10 give a
				// radius of about 14.14 and a sweep of 90. An offset of 0 gives a radius of 10 and
				// a sweep of 180.
				double angle = Math.Atan(offset / halfchord);
				_rx = halfchord / Math.Cos(angle);
				_ry = _rx;
				_angle = (90.0 - angle / Math.PI * 180.0) * 2.0;
			}
			else
			{
				int index = int.Parse(handle);
				switch (index)
				{
				case 2:
					// The apex handle sets the radius perpendicular to the chord. With Circle set,
					// the endpoints are respread to one radius either side of the centre.
					if (!_circular)
					{
						if (_vertical)
						{
							_rx = Math.Abs(x - _points[0].X);
							if (_circle)
							{
								_ry = _rx;
								if (_points[0].Y < _points[3].Y)
								{
									_points[0].Y = _points[3].Y - _ry;
									_points[1].Y = _points[3].Y + _ry;
								}
								else
								{
									_points[0].Y = _points[3].Y + _rx;
									_points[1].Y = _points[3].Y - _ry;
								}
							}
						}
						else
						{
							_ry = Math.Abs(y - _points[0].Y);
							if (_circle)
							{
								_rx = _ry;
								if (_points[0].X < _points[3].X)
								{
									_points[0].X = _points[3].X - _rx;
									_points[1].X = _points[3].X + _rx;
								}
								else
								{
									_points[0].X = _points[3].X + _rx;
									_points[1].X = _points[3].X - _rx;
								}
							}
						}
					}
					break;
				case 4:
					// The corner handle fixes one endpoint at the drag position. The radius is the
					// distance to the apex line, and the other endpoint is placed two radii away.
					if (_vertical)
					{
						double radius = Math.Abs(y - _points[2].Y);
						if (_circle)
						{
							_rx = radius;
						}
						_ry = radius;
						if (_points[0].Y < _points[1].Y)
						{
							_points[0].Y = y;
							_points[1].Y = y + _ry * 2.0;
						}
						else
						{
							_points[1].Y = y;
							_points[0].Y = y + _ry * 2.0;
						}
					}
					else
					{
						double radius = Math.Abs(x - _points[2].X);
						if (_circle)
						{
							_ry = radius;
						}
						_rx = radius;
						if (_points[0].X > _points[1].X)
						{
							_points[0].X = x;
							_points[1].X = x - _rx * 2.0;
						}
						else
						{
							_points[1].X = x;
							_points[0].X = x - _rx * 2.0;
						}
					}
					break;
				default:
					if (_vertical)
					{
						// Dragging an endpoint along the chord axis makes the chord radius half
						// the new chord length. Circle copies it to the other radius and stops
						// there.
						_points[index].Y = y;
						_ry = Math.Abs(_points[1].Y - _points[0].Y) / 2.0;
						if (_circle)
						{
							_rx = _ry;
							break;
						}
						double offset;
						double angle;
						if (_circular)
						{
							// A circular arc keeps its centre offset from the chord and recomputes
							// the radius and sweep as in the Base drag.
							offset = Math.Abs(_points[3].X - _points[0].X);
							angle = Math.Atan(offset / _ry);
							_rx = Math.Sqrt(_ry * _ry + offset * offset);
							_ry = _rx;
							_angle = (90.0 - angle / Math.PI * 180.0) * 2.0;
						}
					}
					else
					{
						_points[index].X = x;
						_rx = Math.Abs(_points[1].X - _points[0].X) / 2.0;
						if (_circle)
						{
							_ry = _rx;
							break;
						}
						double offset;
						double angle;
						if (_circular)
						{
							offset = Math.Abs(_points[3].Y - _points[0].Y);
							angle = Math.Atan(offset / _rx);
							_ry = Math.Sqrt(_rx * _rx + offset * offset);
							_rx = _ry;
							_angle = (90.0 - angle / Math.PI * 180.0) * 2.0;
						}
					}
					break;
				}
			}
			// Same geometry as Refresh, but without refreshing the handles, so the handle being
			// dragged stays put.
			StreamGeometry streamGeometry = new StreamGeometry();
			streamGeometry.FillRule = FillRule.EvenOdd;
			using (StreamGeometryContext streamGeometryContext = streamGeometry.Open())
			{
				streamGeometryContext.BeginFigure(new System.Windows.Point(_points[0].X, _points[0].Y), isFilled: true, _closed);
				streamGeometryContext.ArcTo(new System.Windows.Point(_points[1].X, _points[1].Y), new System.Windows.Size(_rx, _ry), 0.0, _largearc, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: false);
			}
			streamGeometry.Freeze();
			path.Data = streamGeometry;
			_back.Data = streamGeometry;
			UpdateValues();
		}

		private void ResizeNonStandard(ref string handle, double x, double y)
		{
			// The centre of a nonstandard arc cannot be dragged. The radius handles only resize
			// the shadow ellipse, and EndResize applies the change to the arc.
			if (handle == "Base")
			{
				return;
			}
			RevConvCoord(ref x, ref y);
			if (handle == "0")
			{
				// Handle 0 sits at centre + rx and handle 1 one ry above the centre, so the radius
				// is read directly from the drag position.
				_rx = x - _points[3].X;
			}
			else if (handle == "1")
			{
				_ry = _points[3].Y - y;
			}
			else if (handle == "4")
			{
				_rx = x - _points[3].X;
				_ry = _points[3].Y - y;
			}
			Canvas.SetLeft(_shadow, _points[3].X - _rx);
			Canvas.SetTop(_shadow, _points[3].Y - _ry);
			_shadow.Width = _rx * 2.0;
			_shadow.Height = _ry * 2.0;
		}

		public override void EndResize(string handle)
		{
			if (_nonstandard)
			{
				// Each endpoint is scaled about the centre by the new radius over the radius
				// captured when the handles were shown. rx 10→20 moves a start 8 right of the
				// centre to 16.
				_points[0].X = _points[3].X + (_points[0].X - _points[3].X) * _rx / _rxSaved;
				_points[0].Y = _points[3].Y + (_points[0].Y - _points[3].Y) * _ry / _rySaved;
				_points[1].X = _points[3].X + (_points[1].X - _points[3].X) * _rx / _rxSaved;
				_points[1].Y = _points[3].Y + (_points[1].Y - _points[3].Y) * _ry / _rySaved;
				Refresh();
			}
		}

		/// <summary>
		/// Reads the polyline with the same point layout as the constructors, and updates only
		/// _path.
		/// </summary>
		public void Resize(System.Windows.Shapes.Polyline poly)
		{
			_points[2].X = poly.Points[0].X;
			_points[2].Y = poly.Points[0].Y;
			_points[0].X = poly.Points[2].X;
			_points[0].Y = poly.Points[2].Y;
			_points[1].X = poly.Points[3].X;
			_points[1].Y = poly.Points[3].Y;
			_rx = Math.Abs(_points[0].X - _points[2].X);
			_ry = Math.Abs(_points[0].Y - _points[2].Y);
			StreamGeometry streamGeometry = new StreamGeometry();
			streamGeometry.FillRule = FillRule.EvenOdd;
			using (StreamGeometryContext streamGeometryContext = streamGeometry.Open())
			{
				streamGeometryContext.BeginFigure(new System.Windows.Point(_points[0].X, _points[0].Y), isFilled: true, _closed);
				streamGeometryContext.ArcTo(new System.Windows.Point(_points[1].X, _points[1].Y), new System.Windows.Size(_rx, _ry), 0.0, _largearc, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: false);
			}
			streamGeometry.Freeze();
			_path.Data = streamGeometry;
		}

		public override void HandleMove(string handle, double x, double y)
		{
			if (handle == "Base")
			{
				// Base drags are previewed by moving the first child of a TransformGroup render
				// transform, which must be a TranslateTransform. The offset is taken from the
				// chord midpoint.
				System.Windows.Media.TransformGroup transformGroup = (System.Windows.Media.TransformGroup)base.RenderTransform;
				System.Windows.Media.TranslateTransform translateTransform = (System.Windows.Media.TranslateTransform)transformGroup.Children[0];
				if (_vertical)
				{
					translateTransform.X = x - _points[0].X;
					translateTransform.Y = y - _points[2].Y;
				}
				else
				{
					translateTransform.X = x - _points[2].X;
					translateTransform.Y = y - _points[0].Y;
				}
			}
			else
			{
				Resize(ref handle, x, y);
			}
		}

		public override void HandleMoveEnd(string handle)
		{
			if (handle == "Base")
			{
				System.Windows.Media.TransformGroup transformGroup = (System.Windows.Media.TransformGroup)base.RenderTransform;
				System.Windows.Media.TranslateTransform translateTransform = (System.Windows.Media.TranslateTransform)transformGroup.Children[0];
				// The previewed offset is applied to the real points, then the translation is
				// reset so it is not applied twice.
				Move(translateTransform.X, translateTransform.Y);
				translateTransform.X = 0.0;
				translateTransform.Y = 0.0;
			}
		}

		public override void GenGeometry(GeometryGroup gg)
		{
			gg.Children.Add(((System.Windows.Shapes.Path)_element).Data);
		}

		public override void WcToDvc(ViewCoeff coeff)
		{
			// All four world points and both radii are converted. Refresh redraws the arc from
			// them and RefreshHandles moves the handles to match.
			int count = _wpoints.Length;
			for (int i = 0; i < count; i++)
			{
				coeff.WcToDvc(_wpoints[i].X, _wpoints[i].Y, out var x, out var y);
				_points[i].X = x;
				_points[i].Y = y;
			}
			coeff.WcToDvcDelta(_wrx, out _rx);
			coeff.WcToDvcDelta(_wry, out _ry);
			Refresh();
			RefreshHandles();
		}

		public override void DvcToWc(ViewCoeff coeff)
		{
			int count = _wpoints.Length;
			for (int i = 0; i < count; i++)
			{
				coeff.DvcToWc(_points[i].X, _points[i].Y, out var x, out var y);
				_wpoints[i].X = x;
				_wpoints[i].Y = y;
			}
			coeff.DvcToWcDelta(_rx, out _wrx);
			coeff.DvcToWcDelta(_ry, out _wry);
		}
	}
}
