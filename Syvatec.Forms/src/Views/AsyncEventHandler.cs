/*
 * An event-handler delegate that returns Task, so subscribers can be awaited. Its arguments must
 * derive from EventArgs.
 */
using System;
using System.Threading.Tasks;

namespace Syvatec.Forms.Views
{
    public delegate Task AsyncEventHandler<TEventArgs>(object sender, TEventArgs e) where TEventArgs : EventArgs;
}
