/*
 * Plain data holder for one Bluetooth device's address, id, name and class, all kept as strings.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace PelsaRix
{
  public class BluetoothDeviceDesc
  {
    public String Address {
      get; set;
    }
    public String Id {
      get; set;
    }
    public String Name {
      get; set;
    }
    public String Class {
      get; set;
    }
  }
}
