/*
 * Wraps a view's existing children in a bordered content panel the first time its size changes,
 * then enlarges the view so the border fits around the old client area. Border sizes come from the
 * base selection state, scaled through GetForwardButton.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using Controls;
using Launcher;

namespace App.Panels{public class WindowLayout : NativeView{public const int Padding=0x0;BorderedPanel headerPanel,contentPanel;
[System.Runtime.CompilerServices.SpecialName]public static bool GetSelectedItem(){return false;}
[System.Runtime.CompilerServices.SpecialName]protected virtual float GetForwardButton(){return ClassicWindowHost.GetScaleFactor();}
/// <summary>
/// Scales a pixel amount and rounds halves to even: 4 at factor 1.5 gives 6, and 5 at factor 0.5
/// gives 2.
/// </summary>
protected int SetMargin(int az){return (int)Math.Round(az*GetForwardButton());}
/// <summary>
/// Always 0, because zero scales to zero at any factor.
/// </summary>
[System.Runtime.CompilerServices.SpecialName]public int GetDefaultBackColor(){return SetMargin(0);}
[System.Runtime.CompilerServices.SpecialName]public BorderedPanel GetDefaultForeColor(){return headerPanel;}
[System.Runtime.CompilerServices.SpecialName]void SetHeaderPanel(BorderedPanel az){ headerPanel=az;}
[System.Runtime.CompilerServices.SpecialName]public BorderedPanel GetDefaultRoot(){return contentPanel;}
[System.Runtime.CompilerServices.SpecialName]void SetContentPanel(BorderedPanel az){ contentPanel=az;}
/// <summary>
/// Filter for the move into the content panel; every child qualifies unless a subclass overrides
/// this.
/// </summary>
protected virtual bool SetMargin(Control2 az){return true;}
protected Control2 SetMargin(Action az){return null;}
/// <summary>
/// Runs only while the content panel is unset, so later size changes go straight to the base.
/// Checked or Selected gives ba = SetMargin(4) and bb = 0, otherwise both are 1. Children are added
/// in reverse, then SetChildIndex restores their list order. For a 200x100 client at factor 1 and
/// Checked, the view receives Size(208, 104); otherwise Size(202, 102). A non-empty minimum size
/// grows by the same amounts.
/// </summary>
protected override void OnSizeChanged(EventArgs az){if(GetDefaultRoot()==null){ButtonState bg=base.GetSelectedItem();bool bf=bg==ButtonState.Checked||bg==ButtonState.Selected;int ba=bf?SetMargin(4):1;int bb=bf?0x0:1;var bc=GetClientSize();var bp=new BorderedPanel();bp.SetVisible(false);((Control2)bp).SetMargin(new Size(bc.Width,0));SetHeaderPanel(bp);var br=new BorderedPanel();((Control2)br).SetMargin(GetBackColor());((Control2)br).SetPadding(new Point(ba,GetDefaultBackColor()+bb));((Control2)br).SetMargin(bc);SetContentPanel(br);var bd=new List<Control2>();foreach(Control2 bh in ((Control2)this).Controls){if(SetMargin(bh)){bd.Add(bh);}}GetDefaultRoot().SuspendLayout();for(int bi=bd.Count-1;bi>=0x0;bi--)((Control2)GetDefaultRoot()).Controls.Add(bd[bi]);foreach(var bk in bd){((Control2)GetDefaultRoot()).Controls.SetChildIndex(bk,bd.IndexOf(bk));}GetDefaultRoot().ResumeLayoutCore(false);((Control2)this).SetPadding(new Size(bc.Width+ba*2,bc.Height+GetDefaultBackColor()+bb+ba));((Control2)this).Controls.Add(GetDefaultRoot());((Control2)GetDefaultRoot()).SetMargin(LayoutFlags.Left|LayoutFlags.Right|LayoutFlags.Top|LayoutFlags.Bottom);if(!((Control2)this).GetMinimumSize().IsEmpty){((Control2)this).SetMinimumSize(new Size(((Control2)this).GetMinimumSize().Width+ba*2,((Control2)this).GetMinimumSize().Height+bb+ba));}}base.OnSizeChanged(az);}}}
