/*
 * Builds a TabControl for analysis sections, styled in code from XAML parsed at runtime. Tabs are
 * dark rounded boxes and turn purple and semibold when selected. When a navigation element is
 * given, the control template is replaced: that element sits left of a horizontally scrolling tab
 * strip, and the selected tab's content fills the row below.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace RokAccountNotes.Views;

/// <summary>Analysis page sections as tabs.</summary>
internal static class AnalysisTabs
{
    /// <summary>
    /// With a null navigation the default TabControl template is kept, and only the tab item style
    /// applies.
    /// </summary>
    internal static TabControl Create(UIElement? navigation = null)
    {
        // XamlReader.Parse has no parser context, so each snippet declares its own xmlns. The
        // parse runs on every call.
        TabControl tabs = new()
        {
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new(0),
            Foreground = System.Windows.Media.Brushes.White,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            ItemContainerStyle = (Style)XamlReader.Parse("""
<Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" TargetType="TabItem">
  <Setter Property="Foreground" Value="White"/>
  <Setter Property="Background" Value="#353535"/>
  <Setter Property="BorderBrush" Value="#6E819D"/>
  <Setter Property="Padding" Value="12,8"/>
  <Setter Property="Margin" Value="0,0,4,8"/>
  <Setter Property="HorizontalContentAlignment" Value="Stretch"/>
  <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="TabItem">
    <Border Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="1" Padding="{TemplateBinding Padding}" CornerRadius="4">
      <ContentPresenter ContentSource="Header"/>
    </Border>
  </ControlTemplate></Setter.Value></Setter>
  <Style.Triggers>
    <Trigger Property="IsSelected" Value="True">
      <Setter Property="Background" Value="#67408A"/>
      <Setter Property="BorderBrush" Value="#E19DFF"/>
      <Setter Property="FontWeight" Value="SemiBold"/>
    </Trigger>
  </Style.Triggers>
</Style>
""")
        };
        if (navigation is not null)
        {
            // Tag carries the navigation element so the template's ContentPresenter can reach it
            // through TemplateBinding Tag.
            tabs.Tag = navigation;
            // The TabPanel marked IsItemsHost and PART_SelectedContentHost let TabControl place
            // its headers and selected content. Disabled vertical scrolling keeps the headers in
            // one row.
            tabs.Template = (ControlTemplate)XamlReader.Parse("""
<ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                 xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml" TargetType="TabControl">
  <Grid>
    <Grid.RowDefinitions><RowDefinition Height="Auto"/><RowDefinition Height="*"/></Grid.RowDefinitions>
    <DockPanel LastChildFill="True">
      <ContentPresenter Content="{TemplateBinding Tag}" DockPanel.Dock="Left" VerticalAlignment="Top" Margin="0,0,12,0"/>
      <ScrollViewer HorizontalScrollBarVisibility="Auto" VerticalScrollBarVisibility="Disabled" Focusable="False">
        <TabPanel IsItemsHost="True" KeyboardNavigation.TabIndex="1"/>
      </ScrollViewer>
    </DockPanel>
    <ContentPresenter x:Name="PART_SelectedContentHost" Grid.Row="1" ContentSource="SelectedContent"/>
  </Grid>
</ControlTemplate>
""");
        }

        return tabs;
    }
}
