/*
 * Nested helper classes that the code-built menu screens bind to buttons and layout code. Most
 * handlers change a field on the owning Screens object (graveyard page, ledger pick, dev press
 * count), play a UI sound, and then rebuild the affected screen through ShowTown, ShowSettings or
 * a similar call. The layout helpers share a top-left anchor and pivot, so positions count down
 * and right from a parent's corner. CSet builds settings rows one under another and keeps a
 * refresh action per row in the shared settingRefresh list.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Rogue.Sim;

namespace Rogue.View
{
    /// <summary>
    /// Menu screens, built in code.
    /// </summary>
    public partial class Screens
    {
        private sealed partial class GravesPager
        {
            /// <summary>
            /// Changes the page first, then rebuilds the graveyard town view, so the rebuild
            /// happens after the new page number is set.
            /// </summary>
            internal void PageBack()
            {
                screens.gravesPage -= 1;
                Snd.Play("UiMove", 0.7f, 1f, 0.06f, 0f);
                screens.ShowTown("graveyard");
            }

            internal void PageOn()
            {
                screens.gravesPage += 1;
                Snd.Play("UiMove", 0.7f, 1f, 0.06f, 0f);
                screens.ShowTown("graveyard");
            }
        }

        /// <summary>
        /// Lays out a run's stats as a row of cells from left to right inside rt.
        /// </summary>
        private sealed class CStat
        {
            public OldRuns.Run r;
            public Transform rt;
            /// <summary>
            /// Running x cursor; each Stat call places its cell at sx and then moves it right by
            /// that cell's width.
            /// </summary>
            public float sx;
            public GravesPager owner;

            /// <summary>
            /// Matches a hero definition to this run by comparing its name with the run's hero
            /// string.
            /// </summary>
            internal bool IsHero(HeroDef h)
            {
                return h.name == r.hero;
            }

            /// <summary>
            /// Example: with sx 0 and wdt 120 and a found icon, the 32x32 icon sits at x 0, the
            /// text at x 38 in a 78-wide box, and sx becomes 120. With no icon, the text starts at
            /// x 0 but its box stays 78 wide.
            /// </summary>
            internal void Stat(string icon, string val, float wdt)
            {
                Sprite a = icon != null ? Art.TryGet(icon) : null;
                if (a != null)
                {
                    Image i = UiKit.Img(rt, "I", owner.TL, new Vector2(sx, -15f), new Vector2(32, 32),
                        Color.white, a);
                    i.rectTransform.pivot = owner.TL;
                    i.preserveAspect = true;
                }
                owner.T(rt, val, Art.Title, 22, UiKit.Paper,
                    new Vector2(sx + (a != null ? 38 : 0), -14f), new Vector2(wdt - 42f, 34f), TextAnchor.MiddleLeft);
                sx += wdt;
            }
        }

        // ---------------------------------------------------------------- town ledger
    
        private sealed class CShop
        {
            public Screens screens; public Vector2 TL; public RectTransform c;
            internal void Back(){screens.ShowTown(null);}
            /// <summary>
            /// Wrapped text that shrinks to fit between max(12, size-10) and size. A size of 30
            /// gives 20 to 30, and 18 gives 12 to 18. Raycasts are off, so the text never blocks
            /// clicks.
            /// </summary>
            internal Text Word(Transform parent,string text,Font f,int size,Color col,Vector2 at,Vector2 box,TextAnchor al=TextAnchor.MiddleLeft)
            {
                var t=UiKit.Txt(parent,"T",text,f,size,col,TL,at,box,al,false);
                t.rectTransform.pivot=TL;t.horizontalOverflow=HorizontalWrapMode.Wrap;
                t.verticalOverflow=VerticalWrapMode.Truncate;t.resizeTextForBestFit=true;
                t.resizeTextMinSize=Mathf.Max(12,size-10);t.resizeTextMaxSize=size;
                t.raycastTarget=false;return t;
            }
            internal Image Seal(Transform parent,string sprite,Vector2 at,Color col)
            {
                // Returns null when the sprite is missing. Otherwise the image uses the sprite's
                // native pixel size.
                Sprite s=Art.TryGet(sprite);if(s==null)return null;
                var i=UiKit.Img(parent,sprite,TL,at,new Vector2(s.rect.width,s.rect.height),col,s);
                i.rectTransform.pivot=TL;i.raycastTarget=false;return i;
            }
            // A four-sided ruled box, one thin image a side.
            internal void Frame(Vector2 at,Vector2 size,Color col,float th)
            {
                // Offsets are relative to at. y grows downward, so it is subtracted from at.y.
                void E(float x,float y,float w,float h)
                {var a=UiKit.Img(c,"Stroke",TL,new Vector2(at.x+x,at.y-y),new Vector2(w,h),col,null);a.rectTransform.pivot=TL;a.raycastTarget=false;}
                // Draws the top, bottom, left and right strips in that order, each th thick.
                E(0,0,size.x,th);E(0,size.y-th,size.x,th);E(0,0,th,size.y);E(size.x-th,0,th,size.y);
            }
            internal void Leave(){screens.ShowTown(null);}
        }
    
        private sealed class CBox
        {
            public string id; public CShop shop;
            internal void Pick()
            {
                // Stores the chosen id as the ledger selection before rebuilding, so the redrawn
                // ledger is built after the pick is made.
                shop.screens.ledgerPick=id;Snd.Play("UiMove",0.7f,1f,0.06f,0f);shop.screens.ShowTown("ledger");
            }
        }
    
        private sealed class CInvest
        {
            public string id; public CShop shop;
            internal void Invest()
            {
                // A refused investment only plays the fail sound. Nothing is saved or redrawn.
                if(!Town.Invest(id)){Snd.Play("Fail",0.6f,1.2f,0.06f,0f);return;}
                Meta.Save();Snd.Play("Buy",0.9f,1f,0.06f,0f);
                // The world can be null, and then only the meta save and redraw happen.
                var w=GameRoot.I.world;if(w!=null)w.TownWorkStarted();
                shop.screens.ShowTown("ledger");
            }
        }
    
        // ---------------------------------------------------------------- settings
    
        private sealed class CSet
        {
            public Screens screens; public float y;
            public Action reopenCache;public Action spareCache;
            internal void CountPress(){screens.devPresses++;}
            internal void Row(string label,Func<string> value,Action<int> change)
            {
                // The row uses the current y, and y moves 62 lower for the next row.
                float row=y;y-=62f;
                UiKit.Txt(screens.settings,label,label,Art.Title,32,UiKit.Paper,new Vector2(0.5f,0.5f),new Vector2(-400f,row),new Vector2(520f,50f),TextAnchor.MiddleLeft,true);
                var v=UiKit.Txt(screens.settings,label+"V","",Art.Title,32,new Color(1f,.86f,.5f),new Vector2(0.5f,0.5f),new Vector2(498f,row),new Vector2(196f,50f),TextAnchor.MiddleCenter,true);
                Action refresh=()=>{v.text=value();};
                // Each arrow passes -1 or +1 to change, saves settings, then refreshes the shown
                // value.
                UiKit.Btn(screens.settings,"<",new Vector2(0.5f,0.5f),new Vector2(368f,row),new Vector2(64f,60f),()=>{change(-1);Settings.Save();refresh();},34);
                UiKit.Btn(screens.settings,">",new Vector2(0.5f,0.5f),new Vector2(628f,row),new Vector2(64f,60f),()=>{change(1);Settings.Save();refresh();},34);
                // Registered so other code can refresh every row's shown value through
                // settingRefresh.
                screens.settingRefresh.Add(refresh);
            }
            internal void Close(){screens.ShowSettings(false);}
            internal void Controls(){screens.ShowControls(true);}
            internal void EditPad()
            {
                TouchPad pad=GameRoot.I.Pad; if(pad==null) return;
                screens.settings.gameObject.SetActive(false);
                // The reopen delegate is created once and reused on later edits. Reopen shows the
                // settings panel again.
                pad.BeginEdit(reopenCache??(reopenCache=Reopen));
            }
            internal void Reopen()
            {
                screens.settings.gameObject.SetActive(true);
            }
            internal void AskWipe()
            {
                screens.Ask("Delete the save file?","Everything you have earned is lost for good: bosses beaten, deeds, riders, kits, paper dollars, Dusty Hollow and the ride in progress. The game starts again from the tutorial.",
                    "Yes, delete it","No",Wipe);
            }
            internal void Wipe()
            {
                // Resets meta data, closes settings, tells GameRoot the save was wiped, then shows
                // the notice.
                Meta.ResetAll();Snd.Play("UiConfirm",0.8f,1f,0.06f,0f);screens.ShowSettings(false);
                GameRoot.I.SaveWiped();screens.Notice("Save file deleted",
                    "The trail is new again. Start Game begins with the tutorial.");
            }
        }
    
        private sealed class CLine
        {
            public Vector2 TL; public Screens screens;
            internal Text Line(Transform parent, string text, Font f, int size, Color col, Vector2 pos, Vector2 box, TextAnchor a = TextAnchor.UpperLeft)
            {
                // Unlike CShop.Word, this never shrinks text below 12 whatever the size.
                Text t = UiKit.Txt(parent, "T", text, f, size, col, TL, pos, box, a, true);
                t.rectTransform.pivot = TL;
                t.resizeTextForBestFit = true;
                t.resizeTextMinSize = 12;
                t.resizeTextMaxSize = size;
                return t;
            }
        }
    
        private sealed class CKit
        {
            public int s2,k2; public CLine line;
            /// <summary>
            /// Passes the stored s2 and k2 pair to the owning screens' PickKit.
            /// </summary>
            internal void Pick(){line.screens.PickKit(s2,k2);}
        }
    }
}
