/*
 * Menu profile contract: a save coroutine whose callback takes a success flag and a message.
 */
using System;
using System.Collections;

namespace Bradaza.GameUI.R54 {
interface IBradazaMenuProfileR54 { IEnumerator SaveBeforeMenuR54(Action<bool,string> complete); }
}
