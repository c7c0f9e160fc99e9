/*
 * Extends the Avalonia Calendar so that a date range can be bound two-way through RangeStart and
 * RangeEnd, styled per day button, and reported when picking finishes. A user's picks flow from
 * SelectedDatesChanged into the range properties, then into the SelectionCompleted routed event
 * and an optional command. Range changes made from outside flow through OnPropertyChanged back
 * into SelectedDates. The _isInternalUpdate flag keeps these two directions from feeding each
 * other, and ApplyRangeClasses restyles the day buttons after each change.
 */
using System;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Galdetix.LightningEye.ClientApp.Controls;

public class CustomCalendar : Calendar {
	// 定義自定義路由事件
	public static readonly RoutedEvent<SelectionCompletedEventArgs> SelectionCompletedEvent =
		RoutedEvent.Register<CustomCalendar, SelectionCompletedEventArgs>(nameof(SelectionCompleted),
			RoutingStrategies.Bubble);

	// 範圍屬性：開始與結束日期
	public static readonly StyledProperty<DateTime?> RangeStartProperty =
		AvaloniaProperty.Register<CustomCalendar, DateTime?>(nameof(RangeStart), defaultBindingMode: BindingMode.TwoWay);

	public static readonly StyledProperty<DateTime?> RangeEndProperty =
		AvaloniaProperty.Register<CustomCalendar, DateTime?>(nameof(RangeEnd), defaultBindingMode: BindingMode.TwoWay);

	public static readonly StyledProperty<ICommand?> SelectionCompletedCommandProperty =
		AvaloniaProperty.Register<CustomCalendar, ICommand?>(nameof(SelectionCompletedCommand));

	// CSS 類別屬性，預設為 null 表示不進行設置
	public static readonly StyledProperty<string?> RangeStartClassProperty =
		AvaloniaProperty.Register<CustomCalendar, string?>(nameof(RangeStartClass));

	public static readonly StyledProperty<string?> RangeEndClassProperty =
		AvaloniaProperty.Register<CustomCalendar, string?>(nameof(RangeEndClass));

	public static readonly StyledProperty<string?> MidRangeClassProperty =
		AvaloniaProperty.Register<CustomCalendar, string?>(nameof(MidRangeClass));

	public static readonly StyledProperty<string?> HasRangeClassProperty =
		AvaloniaProperty.Register<CustomCalendar, string?>(nameof(HasRangeClass));

	/// <summary>
	/// True while the control writes RangeStart/RangeEnd or SelectedDates itself, so the other
	/// direction's handler does not rebuild the selection.
	/// </summary>
	private bool _isInternalUpdate;

	public CustomCalendar() {
		// 監聽顯示模式改變
		DisplayModeChanged += Calendar_OnDisplayModeChanged;

		// 監聽日期選擇變更事件
		SelectedDatesChanged += CustomCalendar_SelectedDatesChanged;

		// 監聽 DisplayDate 變化時更新按鈕的樣式
		DisplayDateChanged += ((_, _) => { ApplyRangeClasses(); });

		// 監聽控件附加到視覺樹完成事件
		AttachedToVisualTree += (_, _) => {
			// Order matters: the bound range is copied into SelectedDates first, because
			// ApplyRangeClasses computes its styling from SelectedDates.
			ApplyInitialRange(); // 初始化時應用範圍
			ApplyRangeClasses(); // 初始化時設置範圍樣式
		};
	}

	/// <summary>
	/// 綁定屬性，設置或獲取選擇範圍的開始日期
	/// </summary>
	public DateTime? RangeStart {
		get => GetValue(RangeStartProperty);
		set => SetValue(RangeStartProperty, value);
	}

	/// <summary>
	/// 綁定屬性，設置或獲取選擇範圍的結束日期
	/// </summary>
	public DateTime? RangeEnd {
		get => GetValue(RangeEndProperty);
		set => SetValue(RangeEndProperty, value);
	}

	/// <summary>
	/// 當完成日期範圍選擇時觸發的命令。可通過綁定設置自訂行為。
	/// </summary>
	public ICommand? SelectionCompletedCommand {
		get => GetValue(SelectionCompletedCommandProperty);
		set => SetValue(SelectionCompletedCommandProperty, value);
	}

	/// <summary>
	/// 為選擇範圍的開始日期設置自定義 CSS 類名。
	/// 使用示例: RangeStartClass="calendar-range-start"
	/// </summary>
	public string? RangeStartClass {
		get => GetValue(RangeStartClassProperty);
		set => SetValue(RangeStartClassProperty, value);
	}

	/// <summary>
	/// 為選擇範圍的結束日期設置自定義 CSS 類名。
	/// 使用示例: RangeEndClass="calendar-range-end"
	/// </summary>
	public string? RangeEndClass {
		get => GetValue(RangeEndClassProperty);
		set => SetValue(RangeEndClassProperty, value);
	}

	/// <summary>
	/// 為選擇範圍的中間日期設置自定義 CSS 類名。
	/// 使用示例: MidRangeClass="calendar-mid-range"
	/// </summary>
	public string? MidRangeClass {
		get => GetValue(MidRangeClassProperty);
		set => SetValue(MidRangeClassProperty, value);
	}

	/// <summary>
	/// 為選擇範圍內的所有日期設置自定義 CSS 類名。
	/// 使用示例: HasRangeClass="calendar-has-range"
	/// </summary>
	public string? HasRangeClass {
		get => GetValue(HasRangeClassProperty);
		set => SetValue(HasRangeClassProperty, value);
	}

	/// <summary>
	/// 當選擇日期範圍完成時觸發的事件。
	/// </summary>
	public new event EventHandler<SelectionCompletedEventArgs> SelectionCompleted {
		add => AddHandler(SelectionCompletedEvent, value);
		remove => RemoveHandler(SelectionCompletedEvent, value);
	}

	// 日曆顯示模式改變
	private void Calendar_OnDisplayModeChanged(object sender, CalendarModeChangedEventArgs e) {
		// Every mode other than Month is styled as YearMode, so style rules only need to test for
		// these two classes.
		if (e.NewMode == CalendarMode.Month) {
			Classes.Remove("YearMode");
			Classes.Add("MonthMode");
		}
		else {
			Classes.Remove("MonthMode");
			Classes.Add("YearMode");
		}
	}

	// 日期範圍改變
	private void CustomCalendar_SelectedDatesChanged(object? sender, SelectionChangedEventArgs e) {
		// Selections made by ApplyInitialRange only need restyling; treating them as user picks
		// would write the range back and raise SelectionCompleted again.
		if (_isInternalUpdate) {
			ApplyRangeClasses();
			return;
		}

		// A cleared selection leaves RangeStart and RangeEnd unchanged.
		if (SelectedDates.Count == 0) return;

		// 取得起始與結束日期
		var start = SelectedDates.Min().Date;
		// Min and Max ignore click order: picking the 20th and then the 12th gives start 12 and
		// end 20, with time parts dropped.
		var end = SelectedDates.Max().Date;

		// The flag stops OnPropertyChanged from calling ApplyInitialRange, which would clear and
		// re-add the selection being edited.
		_isInternalUpdate = true;
		RangeStart = start;
		RangeEnd = end;
		_isInternalUpdate = false;

		ApplyRangeClasses(); // 更新按鈕 class

		// 判斷是否需要觸發 SelectionCompleted
		var shouldTrigger = false;
		// In SingleDate mode, any pick completes. In SingleRange mode, the first click selects one
		// date and only the second, distinct date (Count > 1) completes. Other modes never raise
		// the event.
		if (SelectionMode == CalendarSelectionMode.SingleDate && SelectedDates.Count >= 1)
			shouldTrigger = true;
		else if (SelectionMode == CalendarSelectionMode.SingleRange && SelectedDates.Count > 1) shouldTrigger = true;

		if (shouldTrigger) {
			if (start > end) {
				(end, start) = (start, end); // 由於SelectionCompletedEventArgs的設計要求，需要保持start<end，顛倒過來後，就不需要重新渲染日曆了
			}

			// 觸發自訂邏輯
			var eventArgs = new SelectionCompletedEventArgs(SelectionCompletedEvent, start, end);
			RaiseEvent(eventArgs);
			// The command runs after the routed event with a null parameter, so only event
			// handlers receive the dates.
			SelectionCompletedCommand?.Execute(null);
		}
	}

	// 設置初始範圍
	private void ApplyInitialRange() {
		// Both ends are required; if either is null, the current selection is kept as it is.
		if (RangeStart is not { } start || RangeEnd is not { } end)
			return;

		if (start > end)
			(end, start) = (start, end); // 光手動透過 SelectedDates.Add / AddRange(...) 加上去的日曆格子樣式會消失，所以只好在會重新渲染畫面的狀態(起迄反轉)操作觸發渲染畫面

		_isInternalUpdate = true;
		SelectedDates.Clear();
		SelectedDates.AddRange(start, end); // 加範圍內的所有日期
		// Moves the view to the month of the earlier date; this also raises DisplayDateChanged,
		// which queues another restyle.
		DisplayDate = start; // 切換月份
		_isInternalUpdate = false;
	}

	// 套用範圍 class
	private void ApplyRangeClasses() {
		// The class names are read when the work is queued, and the posted pass uses these
		// captured values.
		var rangeStartClass = RangeStartClass;
		var rangeEndClass = RangeEndClass;
		var midRangeClass = MidRangeClass;
		var hasRangeClass = HasRangeClass;

		// Posted at Background priority so that it runs after the day buttons for the shown month
		// exist. Each pass rebuilds the classes from scratch, so repeated queued passes give the
		// same result.
		Dispatcher.UIThread.Post(() => {
			// 清除原本的 class
			foreach (var button in this.GetVisualDescendants().OfType<CalendarDayButton>()) {
				// Null or empty class names are skipped both here and when adding.
				if (!string.IsNullOrEmpty(rangeStartClass)) button.Classes.Remove(rangeStartClass);
				if (!string.IsNullOrEmpty(rangeEndClass)) button.Classes.Remove(rangeEndClass);
				if (!string.IsNullOrEmpty(midRangeClass)) button.Classes.Remove(midRangeClass);
				if (!string.IsNullOrEmpty(hasRangeClass)) button.Classes.Remove(hasRangeClass);
			}

			if (SelectedDates.Count == 0)
				return;

			var start = SelectedDates.Min().Date; // .Date 避免時間影響判斷
			var end = SelectedDates.Max().Date;
			// A single selected date gets the start class but never HasRangeClass.
			var isRange = SelectedDates.Count > 1;

			// 遍歷所有日曆按鈕來設置
			foreach (var button in this.GetVisualDescendants().OfType<CalendarDayButton>())
				if (button.DataContext is DateTime dt) {
					var date = dt.Date; // ← 關鍵：轉換為 .Date

					// With one date, start equals end, so only the start branch runs. If
					// RangeStartClass is empty, that date falls through and gets the end class
					// instead.
					if (date == start && !string.IsNullOrEmpty(rangeStartClass)) {
						button.Classes.Add(rangeStartClass);
						if (isRange && !string.IsNullOrEmpty(hasRangeClass))
							button.Classes.Add(hasRangeClass);
					}
					else if (date == end && !string.IsNullOrEmpty(rangeEndClass)) {
						button.Classes.Add(rangeEndClass);
						if (isRange && !string.IsNullOrEmpty(hasRangeClass))
							button.Classes.Add(hasRangeClass);
					}
					else if (date > start && date < end && !string.IsNullOrEmpty(midRangeClass)) {
						// The test is strict: a range of the 3rd–6th marks only the 4th and 5th.
						// These middle days do not receive HasRangeClass; only the two ends do.
						button.Classes.Add(midRangeClass);
					}
				}
		}, DispatcherPriority.Background); // 讓渲染後再執行
	}


	// 支持 CSS 動態樣式類設置
	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) {
		base.OnPropertyChanged(change);

		// 監聽範圍變更，更新邏輯
		if (change.Property == RangeStartProperty || change.Property == RangeEndProperty) {
			// Only changes from bindings or outside code rebuild the selection; the control's own
			// writes are skipped here.
			if (!_isInternalUpdate) {
				// 如果是外部綁定到日曆的範圍更改，更新內部選擇和樣式
				ApplyInitialRange();
				ApplyRangeClasses();
			}
		}
		// 監聽自定義 CSS 類別屬性的改變，應用樣式
		else if (change.Property == RangeStartClassProperty || change.Property == RangeEndClassProperty ||
		         change.Property == MidRangeClassProperty || change.Property == HasRangeClassProperty)
			ApplyRangeClasses();
	}
}
