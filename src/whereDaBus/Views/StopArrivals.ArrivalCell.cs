/*
 * Builds one row of the stop's arrivals list in code: a ViewCell holding a five-column, two-row
 * grid of labels and an image. CreateArrivalCell makes a fresh ArrivalCellTemplate for each row
 * and returns the cell it loads. No binding is given a source, so every path resolves against the
 * BindingContext that the list assigns to the cell. Colours, font sizes and visibility mostly come
 * from the item's ThisStyle and related properties, so the view model, not this layout, decides
 * how each arrival looks.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;
using whereDaBus.ViewModels;

namespace whereDaBus.Views
{
	public partial class StopArrivals : ContentPage
	{
		/// <summary>
		/// Makes one row of the arrivals list from the ArrivalCellTemplate.
		/// </summary>
		private object CreateArrivalCell() => new ArrivalCellTemplate().LoadDataTemplate();

		private sealed partial class ArrivalCellTemplate
		{
			/// <summary>
			/// Each call builds a new, independent cell with its own controls and name scope, and
			/// returns it typed as object.
			/// </summary>
			internal object LoadDataTemplate()
			{
				var viewCell = new ViewCell();
				// The name scope lets "routeLabel" and "destinationLabel" be found by name inside
				// this cell only, so repeated rows do not clash.
				var nameScope = new NameScope();
				NameScope.SetNameScope(viewCell, nameScope);

				// The 2-unit bottom margin leaves a gap between rows, and the 1-unit column
				// spacing keeps a thin gap between the countdown blocks.
				var grid = new Grid
				{
					ColumnSpacing = 1d,
					RowSpacing = 0d,
					Margin = new Thickness(0d, 0d, 0d, 2d)
				};
				// The star widths add up to 10, so the columns get 55%, 15%, 5%, 12.5% and 12.5%
				// of the row: route and destination, GPS and vehicle, hours, minutes, seconds.
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5.5, GridUnitType.Star) });
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star) });
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.5, GridUnitType.Star) });
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
				// Row 0 holds the route, GPS image and countdown; row 1 holds the destination,
				// vehicle and late banner, and each row is as tall as its content.
				grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

				var routeLabel = new Label();
				((INameScope)nameScope).RegisterName("routeLabel", routeLabel);
				// StyleId is filled with the same name only when nothing has set it already.
				if (routeLabel.StyleId == null)
					routeLabel.StyleId = "routeLabel";
				Grid.SetColumn(routeLabel, 0);
				Grid.SetRow(routeLabel, 0);
				routeLabel.SetBinding(Label.TextProperty, "LineRef.Value");
				routeLabel.TextColor = Colors.Black;
				routeLabel.FontSize = Device.GetNamedSize(NamedSize.Title, typeof(Label));
				grid.Children.Add(routeLabel);

				var destinationLabel = new Label();
				((INameScope)nameScope).RegisterName("destinationLabel", destinationLabel);
				if (destinationLabel.StyleId == null)
					destinationLabel.StyleId = "destinationLabel";
				Grid.SetColumn(destinationLabel, 0);
				Grid.SetRow(destinationLabel, 1);
				// The indexer path shows only the first entry of DestinationName.
				destinationLabel.SetBinding(Label.TextProperty, "DestinationName[0].Value");
				destinationLabel.TextColor = Colors.Black;
				destinationLabel.FontSize = Device.GetNamedSize(NamedSize.Header, typeof(Label));
				// Tail truncation keeps a long destination on one line, since it shares the row
				// with the vehicle and late columns.
				destinationLabel.LineBreakMode = LineBreakMode.TailTruncation;
				grid.Children.Add(destinationLabel);

				var gpsImage = new Image();
				Grid.SetColumn(gpsImage, 1);
				Grid.SetRow(gpsImage, 0);
				// The same StyleChoice value shows or hides both this image and the late banner
				// below.
				gpsImage.SetBinding(VisualElement.IsVisibleProperty, "ThisStyle.StyleChoice");
				gpsImage.SetBinding(Image.SourceProperty, "GPSImageName");
				gpsImage.WidthRequest = 32d;
				gpsImage.HeightRequest = 32d;
				grid.Children.Add(gpsImage);

				var vehicleLabel = new Label();
				Grid.SetColumn(vehicleLabel, 1);
				Grid.SetRow(vehicleLabel, 1);
				vehicleLabel.SetBinding(Label.TextProperty, "VehicleRef.Value");
				// The vehicle number appears only when SpotterView is true.
				vehicleLabel.SetBinding(VisualElement.IsVisibleProperty, "SpotterView");
				vehicleLabel.TextColor = Colors.DarkBlue;
				vehicleLabel.VerticalTextAlignment = TextAlignment.Justify;
				grid.Children.Add(vehicleLabel);

				var hourLabel = new Label();
				Grid.SetColumn(hourLabel, 2);
				Grid.SetRow(hourLabel, 0);
				hourLabel.SetBinding(Label.TextProperty, "HourUntilArrive");
				// Hours, minutes and seconds share ThisStyle's background and text colour, so the
				// countdown reads as one coloured block.
				hourLabel.SetBinding(VisualElement.BackgroundColorProperty, "ThisStyle.BgColor");
				hourLabel.SetBinding(Label.TextColorProperty, "ThisStyle.TextColor");
				// Only the hour's font size is fixed; minutes and seconds take their sizes and
				// font attributes from ThisStyle.
				hourLabel.FontSize = Device.GetNamedSize(NamedSize.Header, typeof(Label));
				hourLabel.VerticalTextAlignment = TextAlignment.Center;
				hourLabel.HorizontalTextAlignment = TextAlignment.Center;
				grid.Children.Add(hourLabel);

				var minLabel = new Label();
				Grid.SetColumn(minLabel, 3);
				Grid.SetRow(minLabel, 0);
				minLabel.SetBinding(Label.TextProperty, "MinUntilArrive");
				minLabel.SetBinding(VisualElement.BackgroundColorProperty, "ThisStyle.BgColor");
				minLabel.SetBinding(Label.TextColorProperty, "ThisStyle.TextColor");
				minLabel.SetBinding(Label.FontAttributesProperty, "ThisStyle.TextStyle");
				minLabel.SetBinding(Label.FontSizeProperty, "ThisStyle.MinTextSize");
				minLabel.VerticalTextAlignment = TextAlignment.Center;
				minLabel.HorizontalTextAlignment = TextAlignment.Center;
				// NoWrap keeps each number on one line inside its narrow 12.5% column.
				minLabel.LineBreakMode = LineBreakMode.NoWrap;
				grid.Children.Add(minLabel);

				var secondsLabel = new Label();
				Grid.SetColumn(secondsLabel, 4);
				Grid.SetRow(secondsLabel, 0);
				secondsLabel.SetBinding(Label.TextProperty, "SecondsUntilArrive");
				secondsLabel.SetBinding(VisualElement.BackgroundColorProperty, "ThisStyle.BgColor");
				secondsLabel.SetBinding(Label.TextColorProperty, "ThisStyle.TextColor");
				secondsLabel.SetBinding(Label.FontAttributesProperty, "ThisStyle.TextStyle");
				secondsLabel.SetBinding(Label.FontSizeProperty, "ThisStyle.SecTextSize");
				secondsLabel.VerticalTextAlignment = TextAlignment.Center;
				secondsLabel.HorizontalTextAlignment = TextAlignment.Center;
				secondsLabel.LineBreakMode = LineBreakMode.NoWrap;
				grid.Children.Add(secondsLabel);

				var lateLabel = new Label();
				Grid.SetColumn(lateLabel, 2);
				Grid.SetRow(lateLabel, 1);
				// Spanning columns 2 to 4 places the banner directly under the whole countdown;
				// its height comes from ThisStyle.ObjHeight.
				Grid.SetColumnSpan(lateLabel, 3);
				lateLabel.Margin = new Thickness(0d, 1d, 0d, 0d);
				lateLabel.SetBinding(VisualElement.HeightRequestProperty, "ThisStyle.ObjHeight");
				lateLabel.SetBinding(VisualElement.IsVisibleProperty, "ThisStyle.StyleChoice");
				lateLabel.SetBinding(Label.TextProperty, "LateText");
				lateLabel.SetBinding(VisualElement.BackgroundColorProperty, "LateColor");
				// The text stays white while the background follows LateColor.
				lateLabel.TextColor = Colors.White;
				lateLabel.FontSize = 10d;
				lateLabel.VerticalTextAlignment = TextAlignment.Center;
				lateLabel.HorizontalTextAlignment = TextAlignment.Center;
				lateLabel.LineBreakMode = LineBreakMode.NoWrap;
				grid.Children.Add(lateLabel);

				viewCell.View = grid;
				return viewCell;
			}
		}
	}
}
