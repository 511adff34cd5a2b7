/*
 * Plays scripted sessions of the real game frame by frame and checks the pictures it draws and its
 * private fields. Each test passes Driven.Play a local iterator. The key runs it yields are
 * flattened into one key a frame. Its code between yields runs inside Update, after the previous
 * Draw has copied the back buffer into Driven's screen array, so an assertion after a yield sees
 * the last frame of that run. Keys reach the game through MonoGame's static keyboard list and a
 * gamepad through SDL's virtual joystick, so all tests share process-wide state and run one at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WindowsGame1.Tests
{
    /// <summary>
    /// The real Game1 with its built content, run by Run() as Program runs it, one Update and one
    /// Draw a frame. The script yields runs of frames, each frame the key held during it; after
    /// each Draw the frame is read back, so the script checks what the player sees.
    /// </summary>
    class Driven : Game1
    {
        /// <summary>
        /// Gives one key a frame, with Keys.None meaning nothing held. It advances only in Update,
        /// so script code between yields runs there.
        /// </summary>
        readonly IEnumerator<Keys> frames;
        /// <summary>
        /// Emptied and refilled each Update before base.Update, so it holds the keys the game reads
        /// as down during that frame.
        /// </summary>
        readonly List<Keys> keys;
        /// <summary>
        /// Holds the 576 by 832 picture row by row and is overwritten after every Draw.
        /// </summary>
        readonly Color[] screen = new Color[576 * 832];
        /// <summary>
        /// drawn holds the script back until the first Draw, so the first Update runs with no key
        /// and the first assertion has a picture to read. scriptEnded is set only when the script
        /// runs out, which tells Play why the game exited.
        /// </summary>
        bool drawn, scriptEnded;

        Driven(Func<Driven, IEnumerable<IEnumerable<Keys>>> script)
        {
            // Calling script(this) only creates the iterator. None of its body runs before the
            // first MoveNext in Update, when the window and graphics device already exist.
            frames = script(this).SelectMany(run => run).GetEnumerator();
            // The keys that MonoGame's SDL platform, made by the Game constructor, reports as held.
            keys = (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Without a fixed time step each Update is followed by one Draw and no catch-up
            // Updates, so one script frame is one game step and one drawn picture.
            IsFixedTimeStep = false;
        }

        /// <summary>The game must end when the script does, or before it if <paramref name="scriptEnds"/> is false.</summary>
        public static void Play(Func<Driven, IEnumerable<IEnumerable<Keys>>> script, bool scriptEnds = true)
        {
            // Not disposed: on DesktopGL a game started after another was disposed in the same
            // process crashes when it deletes the old GL contexts.
            var game = new Driven(script);
            // Blocks until Exit is called, either by Update when the script ends or by the game
            // itself. An assertion thrown inside the script escapes through Run and fails the
            // test.
            game.Run();
            Assert.Equal(scriptEnds, game.scriptEnded);
        }

        protected override void Update(GameTime gameTime)
        {
            // Every frame starts with nothing held, so a key is down only in the frame it was
            // yielded for. Press relies on this to get its release frame.
            keys.Clear();
            // MoveNext runs the script up to its next key and executes any assertions on the way.
            // When it returns false the script is over and the game is told to exit.
            if (drawn && (scriptEnded = !frames.MoveNext()))
                Exit();
            else if (drawn && frames.Current != Keys.None)
                keys.Add(frames.Current);
            // Runs the game's own step after the key is in place, so the game sees this frame's
            // key.
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);
            // Copies the picture that was just drawn, so the script checks it when it resumes in
            // the next Update.
            GraphicsDevice.GetBackBufferData(screen);
            drawn = true;
        }

        /// <summary>
        /// For example, At(300, 400) reads index 400 * 576 + 300 = 230700.
        /// </summary>
        public Color At(int x, int y) => screen[y * 576 + x];

        /// <summary>The colour in the middle of the cell whose top-left corner is (x, y).</summary>
        public Color Cell(int x, int y) => At(x + 32, y + 32);

        /// <summary>
        /// Reads a non-public int instance field declared on Game1, such as X, Y or health, from
        /// this game.
        /// </summary>
        public int Field(string name) => (int)typeof(Game1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
    }

    /// <summary>
    /// Each test runs a fresh game, and every position is in pixels on a grid of 64-pixel cells.
    /// The hearts sit on the top row, and play starts with the princess at (256, 768).
    /// </summary>
    public class GameTests
    {
        // The flat colours of the placeholder pictures in src/Content.
        static readonly Color Back = new Color(200, 230, 200), Home = new Color(40, 90, 160),
            Direction = new Color(240, 200, 60), Over = new Color(60, 60, 60), Save = new Color(250, 160, 180),
            Princess = new Color(220, 40, 120), Heart = new Color(255, 100, 100), Block = new Color(0, 0, 0),
            Prince = new Color(0, 160, 200), B2 = new Color(200, 40, 40), B = new Color(120, 70, 30),
            B3 = new Color(30, 140, 60), Pig = new Color(250, 140, 40);

        /// <summary>Holds the key for that many frames in a row.</summary>
        static IEnumerable<Keys> Hold(Keys key, int frames = 1) => Enumerable.Repeat(key, frames);

        /// <summary>Presses and releases the key that many times.</summary>
        static IEnumerable<Keys> Press(Keys key, int times = 1) => Enumerable.Repeat(new[] { key, Keys.None }, times).SelectMany(press => press);

        /// <summary>Waits in place until the next hit, which must come within 200 frames.</summary>
        static IEnumerable<Keys> UntilHit(Driven game, int hits)
        {
            // health starts at 0 and drops by one per hit, so it is 1 - n before hit n and -n
            // after it. This check runs when the run is first enumerated, inside Update.
            Assert.Equal(1 - hits, game.Field("health"));
            // Reads health again every frame and stops as soon as it reaches -hits.
            for (int i = 0; i < 200 && game.Field("health") > -hits; i++)
                yield return Keys.None;
            // Fails if 200 frames pass without the hit, or if a single frame brought more than one
            // hit.
            Assert.Equal(-hits, game.Field("health"));
        }

        /// <summary>
        /// Returns the three heart cells on the top row, left to right at x 0, 64 and 128.
        /// </summary>
        static Color[] Hearts(Driven game) => new[] { game.Cell(0, 0), game.Cell(64, 0), game.Cell(128, 0) };

        [Fact]
        public void StartOpensTheWindowPlaysTheMusicAndShowsTheStartPicture()
        {
            Driven.Play(Script);
            IEnumerable<IEnumerable<Keys>> Script(Driven game)
            {
                // Waits one frame so the window, the music and the first picture exist before the
                // checks.
                yield return Hold(Keys.None);
                Assert.Equal("SAVE PRINCE（↑↓←→ ）", game.Window.Title);
                Assert.True(game.IsMouseVisible);
                Assert.Equal(new Rectangle(0, 0, 576, 832), game.GraphicsDevice.Viewport.Bounds);
                Assert.Equal(MediaState.Playing, MediaPlayer.State);
                Assert.Equal("Mario", MediaPlayer.Queue.ActiveSong.Name);
                // Checks the four corners and the middle, so the start picture must fill the whole
                // window.
                foreach (var (x, y) in new[] { (0, 0), (575, 0), (300, 400), (0, 831), (575, 831) })
                    Assert.Equal(Home, game.At(x, y));
            }
        }

        [Fact]
        public void EnterStepsFromTheStartPictureToHelpToPlayAndStaysInPlay()
        {
            Driven.Play(Script);
            IEnumerable<IEnumerable<Keys>> Script(Driven game)
            {
                yield return Hold(Keys.None);
                Assert.Equal(Home, game.At(300, 400));
                yield return Press(Keys.Enter);
                Assert.Equal(Direction, game.At(300, 400));
                yield return Press(Keys.Enter);
                Assert.Equal(Back, game.Cell(512, 0));
                Assert.Equal(new[] { Heart, Heart, Heart }, Hearts(game));
                Assert.Equal(Prince, game.Cell(64, 64));
                Assert.Equal(Princess, game.Cell(256, 768));
                // Each pair gives a row's top y and the colour of its obstacle.
                var rows = new[] { (128, B2), (192, B), (320, B3), (448, Pig), (576, B2), (704, B) };
                var shown = new bool[rows.Length];
                // Obstacles move and may leave the screen, so each row only has to show its colour
                // in one of 64 frames. Each check samples every eighth pixel, 72 samples across
                // the width, on the row's middle line.
                for (int frame = 0; frame < 64; frame++)
                {
                    yield return Hold(Keys.None);
                    for (int i = 0; i < rows.Length; i++)
                        shown[i] |= Enumerable.Range(0, 72).Any(x => game.At(x * 8, rows[i].Item1 + 32) == rows[i].Item2);
                }
                Assert.All(shown, Assert.True);
                // Later Enter presses must not leave play, so the first heart cell still shows a
                // heart.
                for (int i = 0; i < 3; i++)
                {
                    yield return Press(Keys.Enter);
                    Assert.Equal(Heart, game.Cell(0, 0));
                }
            }
        }

        [Fact]
        public void ArrowsMoveOneCellAPressWithinTheBounds()
        {
            Driven.Play(Script);
            IEnumerable<IEnumerable<Keys>> Script(Driven game)
            {
                yield return Press(Keys.Enter, 2);
                // Holding Right for four frames moves her by one cell only, from (256, 768) to
                // (320, 768), so each move needs a fresh press.
                yield return Hold(Keys.Right, 4);
                Assert.Equal((320, 768), (game.Field("X"), game.Field("Y")));
                // Five presses from 320 would reach 640, but X stops at 512, the last cell of the
                // 576-pixel field.
                yield return Press(Keys.Right, 5);
                Assert.Equal(512, game.Field("X"));
                // Nine cells left of 512 would be -64, but X stops at 0.
                yield return Press(Keys.Left, 9);
                Assert.Equal(0, game.Field("X"));
                // Y 768 is already the bottom row, so Down leaves it there.
                yield return Press(Keys.Down);
                Assert.Equal(768, game.Field("Y"));
                // Twelve cells up from 768 would be 0, but row 0 holds the hearts, so Y stops at
                // 64.
                yield return Press(Keys.Up, 12);
                Assert.Equal(64, game.Field("Y"));
            }
        }

        [Fact]
        public void EachHitCoversAHeartFromTheRightAndTheThirdEndsTheGame()
        {
            Driven.Play(Script);
            IEnumerable<IEnumerable<Keys>> Script(Driven game)
            {
                yield return Press(Keys.Enter, 2);
                // Nine steps up from 768 put her at Y 192, an obstacle row, where she waits to be
                // hit.
                yield return Press(Keys.Up, 9);
                yield return UntilHit(game, 1);
                // Each hit turns a heart to the block colour, starting from the right.
                Assert.Equal(new[] { Heart, Heart, Block }, Hearts(game));
                yield return UntilHit(game, 2);
                Assert.Equal(new[] { Heart, Block, Block }, Hearts(game));
                yield return UntilHit(game, 3);
                // On the third hit the game-over picture covers the hearts and the middle of the
                // screen.
                Assert.Equal(Over, game.Cell(0, 0));
                Assert.Equal(Over, game.At(300, 400));
                // After the third hit the arrows do not move her, so she cannot walk on to the prince.
                yield return Press(Keys.Left, 3);
                yield return Press(Keys.Up, 2);
                // Three lefts and two ups from (256, 192) would end on the prince's cell at (64,
                // 64), but she stays where she is.
                Assert.Equal((256, 192), (game.Field("X"), game.Field("Y")));
                Assert.Equal(Over, game.At(300, 400));
            }
        }

        [Fact]
        public void ReachingThePrinceShowsTheWinPictureAlsoOverALaterGameOver()
        {
            Driven.Play(Script);
            IEnumerable<IEnumerable<Keys>> Script(Driven game)
            {
                yield return Press(Keys.Enter, 2);
                // Three lefts bring X to 64, the prince's column, and ten ups take Y from 768 to
                // 128, one cell short of him.
                yield return Press(Keys.Left, 3);
                yield return Press(Keys.Up, 10);
                Assert.NotEqual(Save, game.At(300, 400));
                // The eleventh up reaches (64, 64), and the win picture shows.
                yield return Press(Keys.Up);
                Assert.Equal(Save, game.At(300, 400));
                // Steps down to Y 128, an obstacle row, to take all three hits. The win picture
                // must stay through the game over.
                yield return Press(Keys.Down);
                for (int hits = 1; hits <= 3; hits++)
                    yield return UntilHit(game, hits);
                Assert.Equal(Save, game.At(300, 400));
            }
        }

        [Fact]
        public void BackspaceRestartsWithFullHeartsNoWinAndThePrincessOnTheStartCell()
        {
            Driven.Play(Script);
            IEnumerable<IEnumerable<Keys>> Script(Driven game)
            {
                yield return Press(Keys.Enter, 2);
                // After the first hit at Y 192, she goes one up to 128, three left to X 64, then
                // one up onto the prince.
                yield return Press(Keys.Up, 9);
                yield return UntilHit(game, 1);
                yield return Press(Keys.Up);
                yield return Press(Keys.Left, 3);
                yield return Press(Keys.Up);
                Assert.Equal(Save, game.At(300, 400));
                // Backspace goes back to the start picture.
                yield return Press(Keys.Back);
                Assert.Equal(Home, game.At(300, 400));
                // Two Enters pass through help back into play, which must be a fresh game.
                yield return Press(Keys.Enter, 2);
                Assert.Equal(new[] { Heart, Heart, Heart }, Hearts(game));
                Assert.Equal(Princess, game.Cell(256, 768));
                Assert.NotEqual(Save, game.At(300, 400));
            }
        }

        [Fact]
        public void ObstaclesThreeAndFourMoveByTheirOwnOffsetsAndStillHit()
        {
            Driven.Play(Script);
            IEnumerable<IEnumerable<Keys>> Script(Driven game)
            {
                yield return Press(Keys.Enter, 2);
                // Returns the leftmost x on the row's middle line that shows the colour, or -1 if
                // none does.
                int Left(int y, Color color) => Enumerable.Range(0, 576).FirstOrDefault(x => game.At(x, y + 32) == color, -1);
                var steps = new List<(int three, int four)>();
                // Records how far each obstacle's left edge moves in each of eight frames.
                for (int frame = 0; frame < 8; frame++)
                {
                    int three = Left(320, B3), four = Left(448, Pig);
                    yield return Hold(Keys.None);
                    steps.Add((Left(320, B3) - three, Left(448, Pig) - four));
                }
                // Each moves at its own speed; a jump the other way is its wrap to the start.
                Assert.Contains(steps, step => step.three == 16);
                // Row 320's obstacle steps 16 pixels right a frame, and row 448's steps 8 pixels
                // left.
                Assert.All(steps, step => Assert.True(step.three == 16 || step.three < 0));
                Assert.Contains(steps, step => step.four == -8);
                Assert.All(steps, step => Assert.True(step.four == -8 || step.four > 0));
                // Five ups take her from Y 768 to 448, the pig row, and two more take her to 320,
                // so both moving obstacles must be able to hit.
                yield return Press(Keys.Up, 5);
                yield return UntilHit(game, 1);
                yield return Press(Keys.Up, 2);
                yield return UntilHit(game, 2);
            }
        }

        /// <summary>
        /// Calls into the SDL2 shared library that the game's DesktopGL platform runs on, so a
        /// virtual joystick attached here appears to the game as a real gamepad.
        /// </summary>
        [DllImport("libSDL2-2.0.so.0")]
        static extern int SDL_JoystickAttachVirtual(int type, int naxes, int nbuttons, int nhats);

        [DllImport("libSDL2-2.0.so.0")]
        static extern IntPtr SDL_JoystickOpen(int deviceIndex);

        [DllImport("libSDL2-2.0.so.0")]
        static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);

        [Fact]
        public void GamepadBackEndsTheGame()
        {
            // Set inside the script, once the running game has started SDL, and read again after
            // Run returns.
            var pad = IntPtr.Zero;
            // The game must exit on its own before the script's 35 frames run out.
            Driven.Play(Script, scriptEnds: false);
            // Releases Back on the virtual pad, which stays attached after the game has exited, so
            // a later game in this process does not start with it held.
            SDL_JoystickSetVirtualButton(pad, 4, 0);
            IEnumerable<IEnumerable<Keys>> Script(Driven game)
            {
                // A virtual game controller, whose button 4 is the controller's Back button.
                pad = SDL_JoystickOpen(SDL_JoystickAttachVirtual(1, 6, 15, 0));
                // Back is pressed only after five frames. The game then has thirty frames to exit.
                yield return Hold(Keys.None, 5);
                SDL_JoystickSetVirtualButton(pad, 4, 1);
                yield return Hold(Keys.None, 30);
            }
        }
    }
}
