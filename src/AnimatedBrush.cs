/*
 * Wraps a WPF brush together with the storyboards that animate it, built from XML nodes carrying
 * from, to, duration and autoreverse attributes. A solid brush animates its own color. A gradient
 * brush animates each stop's color from the solid brush given at the same index, and separately
 * animates stop offsets from parameter nodes. Each animated object is registered by name on the
 * control so a storyboard can target it, and each storyboard is begun controllable so Run, Update
 * and UpdateFromChild can later pause, resume or rebuild it. Storyboards and their running flags
 * live in two dictionaries under the same keys.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace IconCtrl
{
    /// <summary>
    /// Being able to animate brushes individually brushes brings
    /// great new possibilities
    /// </summary>
    public class AnimatedBrush
    {
        private string _name;
        private int _type;  // 0 => solid, 1 => linear, 2 => radial.
        private IconCtrl _ctrl;
        /// <summary>
        /// Keyed by the solid brush's own name, or for a gradient by child brush name and parameter
        /// node name; every key here is also a key of _animated.
        /// </summary>
        private Dictionary<string, Storyboard> _storyboards;
        /// <summary>
        /// Per stop index, the solid brush whose colors drive that stop; null entries leave a
        /// stop's color static. Null for a solid brush, which is how Update tells the two kinds
        /// apart.
        /// </summary>
        private AnimatedBrush[] _animbrushes;
        /// <summary>
        /// Running flag per storyboard key; it is restored whenever a storyboard is rebuilt and
        /// begun again.
        /// </summary>
        private Dictionary<string, bool> _animated;

        // solid brush
        private SolidColorBrush _solidbrush;
        /// <summary>
        /// Color strings for ColorConverter and a duration in whole milliseconds; gradient parents
        /// read these from their child brushes when they build and rebuild stop animations.
        /// </summary>
        private string _color1;
        private string _color2;
        private string _duration;

        // gradient brush
        private GradientBrush _gradientbrush;

        /// <summary>
        /// Builds a solid animated brush from an element whose name becomes the brush name; from,
        /// to, duration and autoreverse must all be present or reading .Value throws.
        /// </summary>
        public AnimatedBrush(XmlNode node, IconCtrl ctrl)
        {
            _ctrl = ctrl;

            _name = node.Name;
            _type = 0;
            _solidbrush = new SolidColorBrush();

            _color1 = node.Attributes["from"].Value;
            _color2 = node.Attributes["to"].Value;
            _duration = node.Attributes["duration"].Value;

            // animation
            string targetName = _name + "animatedbrush";
            
            // An earlier registration under the same name is removed first, since RegisterName
            // throws on a name already in use, so a rebuilt brush of the same name takes over the
            // target.
            if (ctrl.FindName(targetName) != null)
            {
                ctrl.UnregisterName(targetName);
            }

            ctrl.RegisterName(targetName, _solidbrush);

            ColorAnimation ca = new ColorAnimation();
            ca.From = (Color)ColorConverter.ConvertFromString(_color1);
            ca.To = (Color)ColorConverter.ConvertFromString(_color2);
            // The duration must be an integer in milliseconds: "500" gives half a second, while
            // "500.5" fails int.Parse.
            ca.Duration = TimeSpan.FromMilliseconds(int.Parse(_duration));
            ca.AutoReverse = bool.Parse(node.Attributes["autoreverse"].Value);
            ca.RepeatBehavior = RepeatBehavior.Forever;

            Storyboard.SetTargetName(ca, targetName);
            Storyboard.SetTargetProperty(ca, new PropertyPath(SolidColorBrush.ColorProperty));

            _storyboards = new Dictionary<string, System.Windows.Media.Animation.Storyboard>();
            Storyboard sb = new Storyboard();
            sb.Children.Add(ca);
            // Begun as controllable so the later Pause and Resume calls with this control take
            // effect; a storyboard begun otherwise ignores them.
            sb.Begin(ctrl, true);

            _storyboards.Add(_name, sb);
            
            _animated = new Dictionary<string,bool>();
            // A missing run attribute counts as false, so the brush starts paused.
            if (node.Attributes["run"] == null || !bool.Parse(node.Attributes["run"].Value))
            {
                sb.Pause(ctrl);
                _animated.Add(_name, false);
            }
            else
            {
                _animated.Add(_name, true);
            }
        }

        /// <summary>
        /// Builds a gradient animated brush; animbrushes and animparams are indexed by gradient
        /// stop, so neither may be longer than brush.GradientStops or indexing a stop throws.
        /// </summary>
        public AnimatedBrush(
            string name, 
            GradientBrush brush, 
            AnimatedBrush[] animbrushes, 
            XmlNode[] animparams, 
            IconCtrl ctrl) {

            _ctrl = ctrl;
            _name = name;

            // Any gradient that is not linear is recorded as type 2.
            if (brush is LinearGradientBrush) {
                _type = 1;
            }
            else {
                _type = 2;
            }

            _gradientbrush = brush;
            _animbrushes = animbrushes;

            _storyboards = new Dictionary<string, Storyboard>();
            _animated = new Dictionary<string, bool>();

            for (int i = 0; i < animbrushes.Length; i++)
            {
                if (animbrushes[i] == null)
                {
                    continue;
                }

                GradientStop firststop;

                // For a brush named "bg" and i = 1 this gives "bgstop1", the name UpdateFromChild
                // rebuilds later.
                string targetName = _name + "stop" + i.ToString();

                if (ctrl.FindName(targetName) != null)
                {
                    ctrl.UnregisterName(targetName);
                }

                firststop = brush.GradientStops[i];
                ctrl.RegisterName(targetName, firststop);

                ColorAnimation ca = new ColorAnimation();
                // Reads the child's private color fields directly; AutoReverse is always on here,
                // whatever the child's own autoreverse attribute says.
                ca.From = (Color)ColorConverter.ConvertFromString(animbrushes[i]._color1);
                ca.To = (Color)ColorConverter.ConvertFromString(animbrushes[i]._color2);
                ca.Duration = TimeSpan.FromMilliseconds(int.Parse(animbrushes[i]._duration));
                ca.AutoReverse = true;
                ca.RepeatBehavior = RepeatBehavior.Forever;

                Storyboard.SetTargetName(ca, targetName);
                Storyboard.SetTargetProperty(ca, new PropertyPath(GradientStop.ColorProperty));

                // Stops driven by the same child share one storyboard keyed by the child's name: a
                // child "glow" at indexes 0 and 2 gives one storyboard with animations for
                // "bgstop0" and "bgstop2", whose running flag is taken from the child when it is
                // first seen.
                string name0 = animbrushes[i].Name;
                
                Storyboard sb;
                if (_storyboards.ContainsKey(name0))
                {
                    sb = _storyboards[name0];
                }
                else
                {
                    sb = new Storyboard();
                }
                
                sb.Children.Add(ca);

                if (!_storyboards.ContainsKey(name0)) {
                    _storyboards.Add(name0, sb);
                    _animated.Add(name0, animbrushes[i].IsRunning);
                }

                sb.Begin(ctrl, true);

                // The shared storyboard is begun again on every stop added, and its running state,
                // like _animated for that name, follows the child brush.
                if (!animbrushes[i].IsRunning)
                {
                    sb.Pause(ctrl);
                }
            }

            for (int i = 0; i < animparams.Length; i++)
            {
                if (animparams[i] == null)
                {
                    continue;
                }

                GradientStop firstgstop;

                // Offset animations get a "stopoff" name, so the same GradientStop is registered
                // under two names when it has both a color and an offset animation.
                string targetName = _name + "stopoff" + i.ToString();

                if (ctrl.FindName(targetName) != null)
                {
                    ctrl.UnregisterName(targetName);
                }

                firstgstop = brush.GradientStops[i];
                ctrl.RegisterName(targetName, firstgstop);

                DoubleAnimation da = new DoubleAnimation();
                da.From = double.Parse(animparams[i].Attributes["from"].Value);
                da.To = double.Parse(animparams[i].Attributes["to"].Value);
                // Parsed as a double here, so a fractional millisecond duration is accepted,
                // unlike the int.Parse used elsewhere.
                da.Duration = TimeSpan.FromMilliseconds(double.Parse(animparams[i].Attributes["duration"].Value));
                da.AutoReverse = bool.Parse(animparams[i].Attributes["autoreverse"].Value);
                da.RepeatBehavior = RepeatBehavior.Forever;

                Storyboard.SetTargetName(da, targetName);
                Storyboard.SetTargetProperty(da, new PropertyPath(GradientStop.OffsetProperty));

                // Keyed by the parameter node's element name; Dictionary.Add throws if that name
                // is already a key, such as a child brush name.
                Storyboard sb = new Storyboard();
                sb.Children.Add(da);

                // link to parameters
                _storyboards.Add(animparams[i].Name, sb);

                // Offset animations always start paused whatever the node says; Run with the
                // node's name starts them.
                sb.Begin(ctrl, true);
                sb.Pause(ctrl);

                _animated.Add(animparams[i].Name, false);
            }
        }

        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Looks up the flag under the brush's own name; for a gradient the keys are child and
        /// parameter names, so this is false unless one of them shares that name.
        /// </summary>
        public bool IsRunning
        {
            get
            {
                if (!_animated.ContainsKey(_name)) {
                    return false;
                }
                return _animated[_name];
            }
        }

        public Brush Brush
        {
            get {
                // Type 0 hands out the animated SolidColorBrush; types 1 and 2 hand out the
                // gradient whose stops are animated.
                return _type == 0 ? (Brush)_solidbrush : _gradientbrush; 
            }
        }

        /// <summary>
        /// Unknown names are ignored. The flag is stored before pausing or resuming so the rebuilds
        /// in Update and UpdateFromChild restore the same state.
        /// </summary>
        public void Run(string name, bool run)
        {
            if (!_animated.ContainsKey(name))
            {
                return;
            }

            _animated[name] = run;

            if (_animated[name])
            {
                _storyboards[name].Resume(_ctrl);
            }
            else
            {
                _storyboards[name].Pause(_ctrl);
            }
        }

        /// <summary>
        /// Replaces the animation in the storyboard keyed by the node's name with one built from
        /// the node's attributes, reusing the target of the storyboard's first existing child.
        /// </summary>
        public void Update(XmlNode node)
        {
            if (!_storyboards.ContainsKey(node.Name))
            {
                return;
            }

            string from = node.Attributes["from"].Value;
            string to = node.Attributes["to"].Value;
            string duration = node.Attributes["duration"].Value;

            // Only a solid brush keeps the new values, which its gradient parents read when
            // UpdateFromChild rebuilds their stop animations.
            if (_animbrushes == null)
            {
                _color1 = from;
                _color2 = to;
                _duration = duration;
            }

            Storyboard sb = _storyboards[node.Name];

            // Paused before its children are cleared so the running storyboard is not changed
            // while active.
            if (_animated[node.Name])
            {
                sb.Pause(_ctrl);
            }

            // The target name survives only through the first existing child, so the storyboard
            // must already hold at least one animation.
            string targetName = Storyboard.GetTargetName(sb.Children[0] as Timeline);
            sb.Children.Clear();

            string type = node.Attributes["type"].Value;
            // A type of "DoubleAnimation" targets a gradient stop's Offset; any other value builds
            // a color animation on SolidColorBrush.Color.
            if (type == "DoubleAnimation")
            {
                DoubleAnimation da = new DoubleAnimation();
                da.From = double.Parse(from);
                da.To = double.Parse(to);
                da.Duration = TimeSpan.FromMilliseconds(int.Parse(duration));
                da.AutoReverse = bool.Parse(node.Attributes["autoreverse"].Value);
                da.RepeatBehavior = RepeatBehavior.Forever;

                Storyboard.SetTargetName(da, targetName);
                Storyboard.SetTargetProperty(da, new PropertyPath(GradientStop.OffsetProperty));

                sb.Children.Add(da);
            }
            else
            {
                ColorAnimation ca = new ColorAnimation();
                ca.From = (Color)ColorConverter.ConvertFromString(from);
                ca.To = (Color)ColorConverter.ConvertFromString(to);
                ca.Duration = TimeSpan.FromMilliseconds(int.Parse(duration));
                ca.AutoReverse = bool.Parse(node.Attributes["autoreverse"].Value);
                ca.RepeatBehavior = RepeatBehavior.Forever;

                Storyboard.SetTargetName(ca, targetName);
                Storyboard.SetTargetProperty(ca, new PropertyPath(SolidColorBrush.ColorProperty));

                sb.Children.Add(ca);
            }
            
            // Begun again as controllable and paused straight away when its flag is off, so the
            // stored running state carries over.
            sb.Begin(_ctrl, true);
            if (!_animated[node.Name])
            {
                sb.Pause(_ctrl);
            }
        }

        /// <summary>
        /// Called with a child solid brush after it changed: with runflag true only the child's
        /// running state is copied; with false, every stop using that child gets a new color
        /// animation from the child's current colors.
        /// </summary>
        public void UpdateFromChild(AnimatedBrush brush0, bool runflag)
        {
            if (_type == 0)
            {
                return;
            }

            string brushName = brush0.Name;
            // Children this gradient does not use have no storyboard here and are ignored.
            if (!_animated.ContainsKey(brushName))
            {
                return;
            }

            if (_animated[brushName])
            {
                _storyboards[brushName].Pause(_ctrl);
            }

            // Stops that share the child brush share its storyboard: it is emptied once, and each
            // stop adds its animation back.
            if (!runflag)
            {
                _storyboards[brushName].Children.Clear();
            }

            for (int i = 0; i < _animbrushes.Length; i++)
            {
                AnimatedBrush ab = _animbrushes[i];
                // Matches by reference, so only stops holding this exact child object are rebuilt.
                if (object.ReferenceEquals(ab, brush0))
                {
                    if (runflag)
                    {
                        // Copies the child's flag, stored under its own name, and stops at the
                        // first match, since all matching stops share one storyboard.
                        Run(brushName, brush0._animated[brushName]);
                        break;
                    }
                    // reconfigure the animation

                    Storyboard sb = _storyboards[brushName];

                    // Rebuilds the same target name the constructor registered, so no new
                    // registration is needed.
                    string targetName = _name + "stop" + i.ToString();

                    ColorAnimation ca = new ColorAnimation();
                    ca.From = (Color)ColorConverter.ConvertFromString(_animbrushes[i]._color1);
                    ca.To = (Color)ColorConverter.ConvertFromString(_animbrushes[i]._color2);
                    ca.Duration = TimeSpan.FromMilliseconds(int.Parse(_animbrushes[i]._duration));
                    ca.AutoReverse = true;
                    ca.RepeatBehavior = RepeatBehavior.Forever;

                    Storyboard.SetTargetName(ca, targetName);
                    Storyboard.SetTargetProperty(ca, new PropertyPath(GradientStop.ColorProperty));

                    sb.Children.Add(ca);
                }
            }

            if (!runflag)
            {
                // Restarted once after every matching stop has added its animation back.
                _storyboards[brushName].Begin(_ctrl, true);
            }
            // A paused flag pauses the storyboard again, both after a rebuild, where Begin
            // restarts it, and after Run.
            if (!_animated[brushName])
            {
                _storyboards[brushName].Pause(_ctrl);
            }
        }
    }

}
