/*
 * Runs a grid-stepping game where the player moves a princess in 64-pixel cells from the bottom
 * row toward a fixed prince cell while rows of obstacles slide across. Update reads the keyboard,
 * advances the screen counter enter through start, instructions and play, moves the princess, and
 * steps each obstacle offset. Draw turns those offsets into positions, tests hits and the goal,
 * and draws hearts, blocks and end images. Health, won and the Backspace reset all change inside
 * Draw, so game state depends on Draw running while enter is 2.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System;

namespace WindowsGame1
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class Game1 : Microsoft.Xna.Framework.Game
    {
        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;
        Texture2D mySpriteTexture;
        Texture2D mySpriteTextureBG;//设置背景图片
        /// <summary>
        /// b2 and b are each drawn in two rows (b2 at y 128 and 576, b at y 192 and 704), while b3
        /// and pig are drawn in one row each.
        /// </summary>
        Texture2D b2, b, pig, b3;//设置障碍图片
        Texture2D start;
        Texture2D point;
        Texture2D heart;
        Texture2D block;
        Texture2D over;
        Texture2D prince;
        Texture2D save;
        /// <summary>
        /// Starts at 0 and Draw lowers it by one per hit; hearts are covered at -1 and -2, and at
        /// -3 or below Update stops moving the princess.
        /// </summary>
        int health = 0;//设置死亡次数
        int X, Y;//设置角色的初始位置设置X,Y
        /// <summary>
        /// Each offset changes by a fixed step on every Update, on every screen, and is never
        /// reset; Draw maps it to an x position through a remainder.
        /// </summary>
        int Offset_X = 0;//障碍1初始状态
        int Offset_X2 = 0;//障碍2初始状态
        int Offset_X3 = 0;//障碍3初始状态
        int Offset_X4 = 0;//障碍4初始状态
        int Offset_X5 = 0;//障碍5初始状态
        int Offset_X6 = 0;//障碍6初始状态
        int Offset_X7 = 0;//障碍7初始状态
        /// <summary>
        /// Screen counter: 0 shows the start image, 1 the direction image, 2 the play field; each
        /// Enter press adds one, held at 2.
        /// </summary>
        int enter;//循环
        /// <summary>
        /// Set to 1 by Backspace in play. The reset it triggers runs in Draw, also only while enter is 2.
        /// </summary>
        int end;//游戏结束
        /// <summary>
        /// Set to 1 when the princess reaches the prince cell, and kept until the Backspace reset.
        /// </summary>
        int won;//赢得提示
        Song song;
        /// <summary>
        /// Keyboard state from the previous Update, compared with newState so that a held key acts
        /// only once.
        /// </summary>
        KeyboardState oldState;
        KeyboardState newState;
        SpriteFont Font1;//游戏提示字体
        /// <summary>
        /// 构造函数
        /// </summary>
        public Game1()
        {
            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";//用于加载资源，如字体，纹理
            Window.Title = "SAVE PRINCE（↑↓←→ ）";//设置游戏窗口名称
            IsMouseVisible = true;//设置鼠标是否可见，设置为显示
            Window.AllowUserResizing = false;//设置窗口是否可更改
            graphics.PreferredBackBufferWidth =576;//设置宽度
            graphics.PreferredBackBufferHeight = 832;//设置高度
            // About 30 Updates per second, so every per-frame step in Update and Draw happens once
            // per 33 ms.
            TargetElapsedTime = TimeSpan.FromMilliseconds(33);//设置速度
            // The window is 9 columns by 13 rows of 64 px; 256,768 is the middle column of the
            // bottom row.
            X = 256; Y = 768;//初始化
        }
        /// <summary>
        /// 初始化游戏,初始化变量
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
        }

        /// <summary>
        /// 加载图片等资源
        /// </summary>
        protected override void LoadContent()
        {
            //初始化spriteBatch，用于绘制图像
            spriteBatch = new SpriteBatch(GraphicsDevice);
            //加载图片
            mySpriteTexture = Content.Load<Texture2D>("princess2_new");//加载角色图片
            mySpriteTextureBG = Content.Load<Texture2D>("back");//加载背景图片
            b2 = Content.Load<Texture2D>("b2_new");//加载水平移动型障碍
            b = Content.Load<Texture2D>("b");//加载左右移动型障碍
            b3 = Content.Load<Texture2D>("b3new");//加载水平移动型障碍
            pig = Content.Load<Texture2D>("pignew");//加载左右移动型障碍
            Font1 = Content.Load<SpriteFont>("SpriteFont1");//加载字体
            start = Content.Load<Texture2D>("home");
            point = Content.Load<Texture2D>("direction");
            heart = Content.Load<Texture2D>("heart");
            block = Content.Load<Texture2D>("block");
            over = Content.Load<Texture2D>("over");
            prince = Content.Load<Texture2D>("princenew");
            save = Content.Load<Texture2D>("save");
            //播放背景音乐
            song = Content.Load<Song>("Mario");
            MediaPlayer.Play(song);
        }

        /// <summary>
        /// 此处卸载所有非ContentManager管理的资源
        /// </summary>
        protected override void UnloadContent()
        {
        }

        /// <summary>
        /// 游戏逻辑，角色控制逻辑
        /// </summary>
        protected override void Update(GameTime gameTime)
        {
            // Only the gamepad Back button exits; no key does.
            GamePadState gamePadState = GamePad.GetState(PlayerIndex.One);
            if (gamePadState.Buttons.Back == ButtonState.Pressed)
                Exit();
            newState = Keyboard.GetState();
            // Comparing with the previous state moves one cell per key press, not one per frame
            // while held. The bounds keep X in 0..512 and Y in 64..768, so the top row is never
            // entered. She moves only in play, and not once the third hit has ended the game.
            bool playing = enter == 2 && health > -3;
            if (playing && oldState.IsKeyUp(Keys.Right) && newState.IsKeyDown(Keys.Right) && X < 512)
                X += 64;
            if (playing && oldState.IsKeyUp(Keys.Left) && newState.IsKeyDown(Keys.Left) && X > 0)
                X -= 64;
            if (playing && oldState.IsKeyUp(Keys.Up) && newState.IsKeyDown(Keys.Up) && Y > 64)
                Y -= 64;
            if (playing && oldState.IsKeyUp(Keys.Down) && newState.IsKeyDown(Keys.Down) && Y < 768)
                Y += 64;
            // Works on every screen; in play the step to 3 is put back to 2, so Enter cannot leave
            // play.
            if (newState.IsKeyDown(Keys.Enter) && oldState.IsKeyUp(Keys.Enter))
            {
                enter += 1;
                if (enter == 3)
                    enter = 2;
            }
     
            //测试用
            if (enter == 2 && newState.IsKeyDown(Keys.Back) && oldState.IsKeyUp(Keys.Back))
            {
                end = 1;
            }

            // Must follow every edge test; if saved earlier, old and new would match and no press
            // would register.
            oldState = newState;
            //障碍1状态转换
            Offset_X += 1;
            //障碍2状态转换
            Offset_X2 += -2;
            //障碍3状态转换
            Offset_X3 += 2;
            //障碍4状态转换
            Offset_X4 += -1;
            //障碍5状态转换
            Offset_X5 += 1;
            //障碍6状态转换
            Offset_X6 += -1;
            //障碍7状态转换
            Offset_X7 += 64;
            base.Update(gameTime);
        }

        /// <summary>
        /// 绘制游戏视图
        /// </summary>
        protected override void Draw(GameTime gameTime)
        {
            //为游戏图像填充背景
            GraphicsDevice.Clear(Color.White);
            //创建SpriteBatch对象然后绘制图像
            spriteBatch.Begin();
            spriteBatch.Draw(mySpriteTextureBG, new Vector2(0, 0), Color.White);//绘制背景
            Vector2 location = new Vector2(0, 0);
            Vector2 heartLocation1 = new Vector2(0, 0);
            Vector2 heartLocation2 = new Vector2(64, 0);
            Vector2 heartLocation3 = new Vector2(128, 0);
            Vector2 blockLocation;
            // Goal cell, second row and second column; the princess can reach it because her Y
            // stops at 64.
            Vector2 princeLocation = new Vector2(64, 64);
            // Drawn on all screens, before the start or direction image, which are drawn over it.
            spriteBatch.Draw(prince, princeLocation, Color.White);   
                    Vector2 princessLocation, b2Location, bLocation, b3Location, pigLocation;
                        // Start and direction images are drawn at the origin over the background
                        // and prince; only enter 2 draws the play field.
                        if (enter == 0)
                            spriteBatch.Draw(start, location, Color.White);
                        if (enter == 1)
                            spriteBatch.Draw(point, location, Color.White);
                        if (enter == 2)
                        {
                            princessLocation = new Vector2(X, Y);
                            spriteBatch.Draw(heart, heartLocation1, Color.White);
                            spriteBatch.Draw(heart, heartLocation2, Color.White);
                            spriteBatch.Draw(heart, heartLocation3, Color.White);
                            spriteBatch.Draw(mySpriteTexture, princessLocation, Color.White);
                            // Offset_X % 64 runs 0..63, so x runs 0..504 in 8 px steps, moving 8
                            // px per frame to the right; it lands on a column when the remainder
                            // is a multiple of 8, e.g. Offset_X 72 gives 8*8 = 64.
                            b2Location = new Vector2((Offset_X % 64) * 8, 128);
                            spriteBatch.Draw(b2, b2Location, Color.White);
                            // Hits compare top-left corners exactly, so one counts only on frames
                            // where the obstacle sits exactly on the princess's cell, not when it
                            // merely overlaps it.
                            if ((b2Location.X == princessLocation.X) && (b2Location.Y == princessLocation.Y))
            
                            {
                                health-=1;
                           } 
                            // Offset_X2 falls by 2, and C# % keeps the sign, so the remainder r is
                            // even, from -62 to 0; x = 576 + 16*r runs from 576 down to -416, 32
                            // px per frame to the left, partly off screen. r = -4 gives 512, the
                            // last column.
                            bLocation = new Vector2((Offset_X2 % 64) * 16 +512+64, 192);
                            spriteBatch.Draw(b, bLocation, Color.White);
                            if ((bLocation.X == princessLocation.X) && (bLocation.Y == princessLocation.Y))
                
                            {
                                health-=1;
                            } 
                            // Driven by its own Offset_X3, which rises by 2, and shifted 12*8 = 96 px
                            // ahead: this row runs 96..592, 16 px per frame to the right.
                            b3Location = new Vector2((Offset_X3 % 64 + 12) * 8, 320);
                            spriteBatch.Draw(b3, b3Location, Color.White);
                                            if ((b3Location.X == princessLocation.X) && (b3Location.Y == princessLocation.Y))
            
                            {
                                health-=1;
                            }
                            // Driven by its own Offset_X4, which drops by 1: 576 down to 72, 8 px
                            // per frame to the left.
                            pigLocation = new Vector2((Offset_X4 % 64) * 8 +512+64, 512-64);
                            spriteBatch.Draw(pig, pigLocation, Color.White);
                            if ((pigLocation.X == princessLocation.X) && (pigLocation.Y == princessLocation.Y))
            
                            {
                                health-=1;
                            }
                            // Remainder by 32, not 64: x runs 0..248, so this row only reaches the
                            // first four columns (0, 64, 128, 192).
                            b2Location = new Vector2((Offset_X5 % 32) * 8, 576);
                            spriteBatch.Draw(b2, b2Location, Color.White);
                            if ((b2Location.X == princessLocation.X) && (b2Location.Y == princessLocation.Y))
                                                        {
                                health-=1;
                           } 
                            // Offset_X6 falls by 1, so r runs -63..0 and x goes from 576 down to
                            // -432, 16 px per frame to the left.
                            bLocation = new Vector2((Offset_X6 % 64) * 16 +512+64, 576+128);
                            spriteBatch.Draw(b, bLocation, Color.White);
                            if ((bLocation.X == princessLocation.X) && (bLocation.Y == princessLocation.Y))
                
                            {
                                health-=1;
                            } 
                            // won is set but play goes on: the princess can still move and be hit,
                            // and the save image is drawn over everything else.
                            if ((princeLocation.X == princessLocation.X) && (princeLocation.Y == princessLocation.Y))
                
                            {
                                won = 1;
                            }
                            // Blocks cover the hearts from the right: one at -1, two at -2.
                            if (health == -1)
                            {
                                    blockLocation = new Vector2(128, 0);
                                    spriteBatch.Draw(block, blockLocation, Color.White);
                                }
                            if (health == -2)
                            {
                                blockLocation = new Vector2(128, 0);
                                spriteBatch.Draw(block, blockLocation, Color.White);
                                blockLocation = new Vector2(64, 0);
                                spriteBatch.Draw(block, blockLocation, Color.White);
                            }
                            // Uses <= because obstacles keep hitting the princess, who can no
                            // longer move, so health goes on falling past -3.
                            if (health <= -3)
                            {
                                blockLocation = new Vector2(128, 0);
                                spriteBatch.Draw(block, blockLocation, Color.White);
                                blockLocation = new Vector2(64, 0);
                                spriteBatch.Draw(block, blockLocation, Color.White);
                                blockLocation = new Vector2(0, 0);
                                spriteBatch.Draw(block, blockLocation, Color.White);
                                spriteBatch.Draw(over, location, Color.White);
                            }
                            // Restores the start screen, the counters and the constructor's start
                            // cell. The obstacle offsets keep running.
                            if (end == 1)
                            {
                                enter = 0;
                                end = 0;
                                won = 0;
                                health = 0;
                                X = 256;
                                Y = 768;
                            }
                            // Checked after the reset, so the save image is not drawn on the frame
                            // that clears won.
                            if (won == 1)
                            {
                                spriteBatch.Draw(save, location, Color.White);
                            }

                        }      
            spriteBatch.End();
            base.Draw(gameTime);
        }
    }
}
