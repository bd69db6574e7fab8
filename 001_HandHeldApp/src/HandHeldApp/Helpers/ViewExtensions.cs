/*
 * Extension methods attach tap, pinch, pan and swipe recognizers to any element with a
 * GestureRecognizers collection and wire the given handler to each one. Each call adds a new
 * recognizer, so calling a method twice registers the handler twice.
 */
using Microsoft.Maui.Controls;
using System;

namespace HandHeldApp.Helpers
{
	public static class ViewExtensions
	{
		/// <summary>
		/// The handler runs through a Command, so it receives null for both sender and event args
		/// instead of the tapped view. The taps argument sets how many consecutive taps trigger it.
		/// </summary>
		public static void AddTappedEvent(this IGestureRecognizers view, EventHandler action,int taps=1)
		{
			var gesture = new TapGestureRecognizer
			{
				Command = new Command(() => action.Invoke(null, null)),
				NumberOfTapsRequired = taps
			};

			view.GestureRecognizers.Add(gesture);
		}

		public static void AddPinchEvent(this IGestureRecognizers view, EventHandler<PinchGestureUpdatedEventArgs> action)
		{
			PinchGestureRecognizer pinchGesture = new PinchGestureRecognizer();
			pinchGesture.PinchUpdated += action;

			view.GestureRecognizers.Add(pinchGesture);
		}
		
		public static void AddPanEvent(this IGestureRecognizers view, EventHandler<PanUpdatedEventArgs> action)
		{
			PanGestureRecognizer panGesture = new PanGestureRecognizer();
			panGesture.PanUpdated += action;

			view.GestureRecognizers.Add(panGesture);
		}

		/// <summary>
		/// The directions value may combine several SwipeDirection flags. The threshold is the
		/// minimum swipe distance and is passed straight to the recognizer.
		/// </summary>
		public static void AddSwipeEvent(this IGestureRecognizers view, SwipeDirection directions, uint threshold, EventHandler<SwipedEventArgs> action)
		{
			SwipeGestureRecognizer swipeGesture = new SwipeGestureRecognizer()	
			{											  
				Direction = directions,					  
				Threshold = threshold,					  
			};											  

			swipeGesture.Swiped += action;

			view.GestureRecognizers.Add(swipeGesture);
		}
		
	}
}
