/*
 * Carries the ordered Start and End dates of a finished selection on CustomCalendar's
 * SelectionCompleted routed event.
 */
using System;
using Avalonia.Interactivity;

namespace Galdetix.LightningEye.ClientApp.Controls;

public class SelectionCompletedEventArgs(RoutedEvent routedEvent, DateTime start, DateTime end)
	: RoutedEventArgs(routedEvent) {
	/// <summary>
	/// 選擇範圍的開始日期
	/// </summary>
	public DateTime Start { get; } = start;

	/// <summary>
	/// 選擇範圍的結束日期
	/// </summary>
	public DateTime End { get; } = end;
}
