// The program that the watchdog's tests track: it only waits until it is killed.
System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
