/*
 * Shows a modal catalogue of paint colours and hands the picked one back through SelectedColor,
 * with DialogResult set to true. The constructor builds the whole layout in code, reads the pick
 * history from disk and wires the controls' events. The Loaded event starts the first LoadAsync.
 * LoadAsync fills the shared catalog field and the family list for the selected brand. Filter
 * rebuilds the visible cards from that catalog or from the history whenever a tab, box, combo box
 * or load changes. Picking a colour writes the updated history back to the same file before the
 * dialog closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace CyteVan;

public sealed class PaintCatalogWindow:Window
{
 readonly string root; readonly PaintCatalogClient client;
 readonly TextBox query,red,green,blue;
 readonly ComboBox order; readonly ListBox colors;
 readonly TextBlock status,detail; readonly Border sample;
 readonly Button select,refresh; readonly ComboBox brand,family;
 /// <summary>
 /// lifetime is cancelled when the window closes. LoadAsync passes its token to the client and
 /// checks it before touching controls after an await.
 /// </summary>
 readonly TextBlock heading; readonly CancellationTokenSource lifetime=new();
 /// <summary>
 /// catalog stays null until the first load succeeds, and Filter then has nothing to show from the
 /// catalogue tab. A failed reload leaves the earlier value in place.
 /// </summary>
 PaintCatalogData catalog; public PaintCatalogColor? SelectedColor{get;private set;}
 readonly TabControl views=new();
 readonly List<PaintCatalogColor> recent;
 /// <summary>
 /// Falls back to JalneliaText.Cors when nothing is selected. That brand is loaded through the
 /// client, while the others come from PaintCatalogClient.Embedded.
 /// </summary>
 string Brand=>brand.SelectedItem as string??JalneliaText.Cors;
 public PaintCatalogWindow(string root,string historyPath,string initialBrand="Coral")
 {
  this.root=root; client=PaintCatalogClient.CreateDefault(); Title=JalneliaThirdParty.PAINT_CATALOG_TITLE;Width=1040;Height=760;MinWidth=800;MinHeight=560;WindowStartupLocation=WindowStartupLocation.CenterOwner;FontFamily=new(JalneliaWindowChrome.FontFamilyName);Foreground=new SolidColorBrush(Color.FromRgb(24,51,74));Background=new SolidColorBrush(Color.FromRgb(239,244,248));

  query=new TextBox{Padding=new(10),Margin=new(0,8,0,12)}; red=new TextBox{Width=55,Margin=new(4)};green=new TextBox{Width=55,Margin=new(4)};blue=new TextBox{Width=55,Margin=new(4)};
  order=new ComboBox{Width=165,Margin=new(8,4,0,4)};colors=new ListBox{HorizontalContentAlignment=HorizontalAlignment.Stretch};status=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new(0,8,0,0)};detail=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new(0,12,0,12)};sample=new Border{Height=230,Background=Brushes.White,BorderBrush=Brushes.LightGray,BorderThickness=new(1),CornerRadius=new(8)};select=new Button{Content=JalneliaThirdParty.PAINT_CATALOG_SELECT,Padding=new(14,10,14,10),IsEnabled=false};refresh=new Button{Content=JalneliaThirdParty.PAINT_CATALOG_REFRESH,Padding=new(10,7,10,7)};
  brand=new ComboBox{Width=190,Margin=new(0,0,10,0),FontSize=14,ItemsSource=PaintCatalogClient.Brands,SelectedIndex=0};family=new ComboBox{Width=220,Margin=new(8,4,0,4),ToolTip=JalneliaText.Familia};heading=new TextBlock{FontSize=22,FontWeight=FontWeights.SemiBold,VerticalAlignment=VerticalAlignment.Center};
  // The brand SelectionChanged handler is attached later, so choosing the initial brand here
  // starts no load; the Loaded event does that.
  if(Array.IndexOf(PaintCatalogClient.Brands,initialBrand)>=0)brand.SelectedItem=initialBrand;
  // A missing file and a JSON null both give an empty history.
  recent=File.Exists(historyPath)?JsonSerializer.Deserialize<List<PaintCatalogColor>>(File.ReadAllText(historyPath))??[]:[];
  // The four rows hold, in order, the header bar, the tabs and filters, the list beside the
  // preview, and the status line.
  var g=new Grid{Margin=new(20)};g.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});g.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});g.RowDefinitions.Add(new RowDefinition());g.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
  // refresh and brand are docked first so that heading, added last, fills the space between them.
  var top=new DockPanel();DockPanel.SetDock(refresh,Dock.Right);top.Children.Add(refresh);DockPanel.SetDock(brand,Dock.Left);top.Children.Add(brand);top.Children.Add(heading);g.Children.Add(top);
  brand.SelectionChanged+=async(_,_)=>await LoadAsync(false);
  family.SelectionChanged+=(_,_)=>Filter();
  query.ToolTip=JalneliaText.EnterCodigoCor;
  // Tab index 0 shows the catalog and index 1 the history, and Filter reads views.SelectedIndex to
  // choose between them.
  var controls=new StackPanel();views.Items.Add(new TabItem{Header=JalneliaThirdParty.PAINT_CATALOG_ALL});views.Items.Add(new TabItem{Header=JalneliaThirdParty.PAINT_CATALOG_RECENT});views.SelectionChanged+=(_,_)=>Filter();controls.Children.Add(views);controls.Children.Add(query);
  var filters=new StackPanel{Orientation=Orientation.Horizontal};foreach(var(label,box)in new[]{(JalneliaThirdParty.PAINT_CATALOG_RED,red),(JalneliaThirdParty.PAINT_CATALOG_GREEN,green),(JalneliaThirdParty.PAINT_CATALOG_BLUE,blue)}){filters.Children.Add(new TextBlock{Text=label,VerticalAlignment=VerticalAlignment.Center});box.ToolTip=JalneliaText.FiltrarCanal255;filters.Children.Add(box);box.TextChanged+=(_,_)=>Filter();}
  // Index 0 keeps the source order, 1 sorts by name, and 2 sorts by red, then green, then blue.
  order.ItemsSource=new[]{JalneliaThirdParty.PAINT_CATALOG_ORDER_CATALOG,JalneliaThirdParty.PAINT_CATALOG_ORDER_NAME,JalneliaThirdParty.PAINT_CATALOG_ORDER_BASE};order.SelectedIndex=0;order.SelectionChanged+=(_,_)=>Filter();filters.Children.Add(order);filters.Children.Add(family);controls.Children.Add(filters);
  // Recycling virtualization creates containers only for visible cards and reuses them while
  // scrolling.
  VirtualizingPanel.SetIsVirtualizing(colors,true);VirtualizingPanel.SetVirtualizationMode(colors,VirtualizationMode.Recycling);Grid.SetRow(controls,1);g.Children.Add(controls);
  var content=new Grid();content.ColumnDefinitions.Add(new ColumnDefinition());content.ColumnDefinitions.Add(new ColumnDefinition{Width=new(18)});content.ColumnDefinitions.Add(new ColumnDefinition{Width=new(290)});
  // Each card shows a 76 by 65 swatch bound to Swatch beside three text lines bound to Name,
  // CodeLine and ValueLine. Horizontal scrolling is off so cards stretch to the list width. The
  // right-hand panel is a fixed 290 units wide, after an 18 unit gap.
  var template=new DataTemplate(typeof(PaintCatalogCard));var tree=new FrameworkElementFactory(typeof(Grid));var stack=new FrameworkElementFactory(typeof(StackPanel));stack.SetValue(StackPanel.OrientationProperty,Orientation.Horizontal);stack.SetValue(MarginProperty,new Thickness(7));var swatch=new FrameworkElementFactory(typeof(Border));swatch.SetValue(WidthProperty,76d);swatch.SetValue(HeightProperty,65d);swatch.SetValue(FrameCorners.ProfileProperty,CornerProfile.Compact);swatch.SetBinding(Border.BackgroundProperty,new Binding(nameof(PaintCatalogCard.Swatch)));stack.AppendChild(swatch);var text=new FrameworkElementFactory(typeof(StackPanel));text.SetValue(MarginProperty,new Thickness(12,0,0,0));foreach(var p in new[]{nameof(PaintCatalogCard.Name),nameof(PaintCatalogCard.CodeLine),nameof(PaintCatalogCard.ValueLine)}){var t=new FrameworkElementFactory(typeof(TextBlock));t.SetBinding(TextBlock.TextProperty,new Binding(p));t.SetValue(MarginProperty,new Thickness(0,3,0,0));text.AppendChild(t);}stack.AppendChild(text);tree.AppendChild(stack);template.VisualTree=tree;colors.ItemTemplate=template;ScrollViewer.SetHorizontalScrollBarVisibility(colors,ScrollBarVisibility.Disabled);content.Children.Add(colors);var side=new StackPanel();side.Children.Add(sample);side.Children.Add(detail);side.Children.Add(select);side.Children.Add(new TextBlock{Text=JalneliaThirdParty.PAINT_CATALOG_SAVED,TextWrapping=TextWrapping.Wrap,FontSize=11,Margin=new(0,14,0,0)});Grid.SetColumn(side,2);content.Children.Add(side);Grid.SetRow(content,2);g.Children.Add(content);Grid.SetRow(status,3);g.Children.Add(status);Content=g;
  // Only refresh passes force as true. The list handler also fires when Filter clears the
  // selection, and that turns the select button off.
  Loaded+=async(_,_)=>await LoadAsync(false);Closed+=(_,_)=>lifetime.Cancel();refresh.Click+=async(_,_)=>await LoadAsync(true);query.TextChanged+=(_,_)=>Filter();colors.SelectionChanged+=(_,_)=>{if(colors.SelectedItem is not PaintCatalogCard item){select.IsEnabled=false;return;}sample.Background=item.Swatch;detail.Text=item.Color.Brand+JalneliaText.Dois+item.Color.Name+JalneliaText.Cl+item.Color.Codes+JalneliaText.Cl+item.Color.Values;select.IsEnabled=true;};
  // Prepend followed by DistinctBy on brand plus code keeps the first occurrence, so a colour
  // already in the history moves to the front instead of appearing twice, and Take caps the list
  // at 200. The JSON goes to a uniquely named temporary file, which then replaces the history
  // file. On an IO or access error the message appears in the status line and the dialog stays
  // open.
  select.Click+=(_,_)=>{if(colors.SelectedItem is PaintCatalogCard item){try{var updated=recent.Prepend(item.Color).DistinctBy(c=>c.Brand+JalneliaText.PontoVirgula+c.Code).Take(200).ToList();Directory.CreateDirectory(Path.GetDirectoryName(historyPath)!);var temp=historyPath+JalneliaText.Ext2+Guid.NewGuid()+JalneliaText.Ext3;File.WriteAllText(temp,JsonSerializer.Serialize(updated));RuntimeCompatibility.ReplaceFile(temp,historyPath);SelectedColor=item.Color;DialogResult=true;}catch(IOException e){status.Text=e.Message;}catch(UnauthorizedAccessException e){status.Text=e.Message;}}};
 }
 /// <summary>
 /// Loads the selected brand's colours, rebuilds the family list and reapplies the filter; force
 /// only reaches the client call.
 /// </summary>
 async Task LoadAsync(bool force)
 {
  // The brand is captured once so it can be compared with the current selection after the await.
  // Refresh is visible only for the client-loaded brand and stays disabled until the finally
  // block.
  var chosen=Brand;heading.Text=chosen+JalneliaThirdParty.PAINT_CATALOG_HEADING_SUFFIX;refresh.Visibility=chosen==JalneliaText.Cors?Visibility.Visible:Visibility.Collapsed;refresh.IsEnabled=false;status.Text=JalneliaThirdParty.ST_CATALOG_LOADING+chosen+JalneliaText.PontosReticencias;
  // Controls are updated only if the window is still open and the brand has not changed during the
  // load. Families come from non-empty FanCode values, only for embedded brands, sorted by the
  // current culture. The combo box is hidden when it would hold just the leading all-entry.
  try{var loaded=chosen==JalneliaText.Cors?await client.LoadAsync(root,force,lifetime.Token):PaintCatalogClient.Embedded(chosen);if(!lifetime.IsCancellationRequested&&chosen==Brand){catalog=loaded;var familys=catalog.Colors.Select(c=>c.FanCode).Where(f=>chosen!=JalneliaText.Cors&&f.Length>0).Distinct().OrderBy(f=>f,StringComparer.CurrentCulture).ToList();familys.Insert(0,JalneliaThirdParty.PAINT_CATALOG_ALL);family.ItemsSource=familys;family.SelectedIndex=0;family.Visibility=familys.Count>1?Visibility.Visible:Visibility.Collapsed;Filter();query.Focus();}}
  catch(OperationCanceledException){}
  catch(Exception e) when(e is IOException or HttpRequestException or JsonException or ArgumentException){if(!lifetime.IsCancellationRequested)status.Text=catalog==null?JalneliaThirdParty.ST_CATALOG_UNAVAILABLE:JalneliaThirdParty.ST_CATALOG_USING_PREVIOUS;}
  finally{if(!lifetime.IsCancellationRequested)refresh.IsEnabled=true;}
 }
 /// <summary>
 /// Clears the selection and preview, then rebuilds the whole card list from scratch.
 /// </summary>
 void Filter()
 {
  colors.SelectedItem=null;detail.Text=JalneliaThirdParty.SUMMARY_SELECT;sample.Background=Brushes.White;select.IsEnabled=false;
  // A blank box means no filter on that channel, and a whole number from 0 to 255 must match
  // exactly. Any other text, such as 300 or 1.5, empties the list, shows an error and stops here.
  // For example, red 12 with green and blue blank keeps only colours whose Red is 12.
  var channels=new List<int?>();foreach(var box in new[]{red,green,blue}){if(string.IsNullOrWhiteSpace(box.Text)){channels.Add(null);continue;}if(int.TryParse(box.Text,out var c)&&c>=0&&c<=255)channels.Add(c);else{colors.ItemsSource=null;status.Text=JalneliaThirdParty.ST_CANAIS_INVALIDO;return;}}
  // The history tab ignores the brand. On the catalogue tab before the first load, catalog is null
  // and the list is cleared.
  var source=views.SelectedIndex==1?recent:catalog?.Colors;
  // Index 0 of the family list is the all-entry, so choosing it, or being on the history tab,
  // means no family filter.
  var chosenFamily=views.SelectedIndex==1||family.SelectedIndex<=0?null:family.SelectedItem as string;
  if(source==null){colors.ItemsSource=null;return;}
  // The client's text search runs first, then the family and channel checks; the chain is lazy and
  // runs once in ToList below.
  IEnumerable<PaintCatalogColor> filtered=PaintCatalogClient.Search(source,query.Text).Where(c=>chosenFamily==null||c.FanCode==chosenFamily)
    .Where(c=>(channels[0]==null||c.Red==channels[0])&&(channels[1]==null||c.Green==channels[1])&&(channels[2]==null||c.Blue==channels[2]));
  // Order index 0 adds no sort, so the source order is kept.
  if(order.SelectedIndex==1)filtered=filtered.OrderBy(c=>c.Name); if(order.SelectedIndex==2)filtered=filtered.OrderBy(c=>c.Red).ThenBy(c=>c.Green).ThenBy(c=>c.Blue);
  var cards=filtered.Select(c=>new PaintCatalogCard(c)).ToList();colors.ItemsSource=cards;
  // The total is the unfiltered source count, so a result such as 12 of 1800 compares the matches
  // with the whole catalog or history. The suffix depends on the tab and on whether the brand is
  // the client-loaded one.
  status.Text=cards.Count+JalneliaThirdParty.SEP_OF+source.Count+(views.SelectedIndex==1?JalneliaThirdParty.SEP_RECENTES:Brand==JalneliaText.Cors?JalneliaThirdParty.SEP_LOCAIS:JalneliaThirdParty.SEP_PALETA+Brand+JalneliaThirdParty.SEP_PALETAS)+JalneliaThirdParty.SEP_CORES;
 }
}
