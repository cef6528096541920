/*
 * Tutorial enums: seven contexts across world, phone and computer, and twelve signals, with None
 * as the zero signal.
 */
using UnityEngine;

public enum TutorialContext { World, Phone, PhoneApp, Computer, ComputerApp, ComputerMiniGame, ComputerLeafGame }
public enum TutorialSignal { None, Moved, Interacted, Dropped, PhoneOpened, PhoneClosed, PhoneNavigated, PhoneSelected, PhoneBack, ComputerNavigated, ComputerSelected, ComputerClosed }
