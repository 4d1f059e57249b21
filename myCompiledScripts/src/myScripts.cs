/*
 * Scripted browser session that opens a start page and then clicks and types through a fixed chain
 * of windows, each looked up by its address and its elements by their HTML. Any exception from a
 * step ends the chain and is shown in a dialog.
 */
using WebAuto;
using System.Threading;

namespace myCompiledScripts
{
	public class myScripts
	{
		public myScripts()
		{
		}
		
		[CompiledScript("New belbefen claim")]
		public void Demo_Yandex(object param)
		{
			WebAuto.WebElement element = new WebAuto.WebElement(false);
			try
			{
				// Pause in milliseconds passed to Thread.Sleep before each window lookup.
				int time = 100;

				element.RunTest("http://ya.ru",true);
				// TimeSpan(0,2,0) is zero hours, two minutes, zero seconds, set after RunTest and
				// before the first GetWindow.
				element.GetWindow_TimeOut = new System.TimeSpan(0,2,0);
				Thread.Sleep(time);
				element.GetWindow(1,false,"http://ya.ru/").GetElement("<IMG height=44 alt=Яндекс src=\"logo.gif\" width=76 border=0>").Click();
				
				Thread.Sleep(time);
				element.GetWindow(1,false,"http://www.yandex.ru/").GetElement("<INPUT style=\"WIDTH: 100%\" size=40 name=text>").SetText("valsalin");
				
				Thread.Sleep(time);
				element.GetWindow(1,false,"http://www.yandex.ru/").GetElement("<INPUT onclick=\"return search_type('www');\" type=submit value=Найти>").Click();
				
				Thread.Sleep(time);
                element.GetWindow(1,false,"http://www.yandex.ru/yandsearch?stype=www&nl=0&text=valsalin").GetElement("<A onclick=\"r(this,'web/pos=1')\" tabIndex=2 href=\"http://valsalin.example/\" target=_blank>Попугай - друг человека</A>").Click();
				
				Thread.Sleep(time);
				element.GetWindow(1,true,"http://valsalin.example/").GetElement("<A href=\"index_files/Page340.htm\">Скачать</A>").Click();
				
				element.Finish();
			
			}
			catch(System.Exception e)
			{
				// Because Finish sits inside the try, a failing step skips it and goes straight to
				// this dialog.
				frmExceptionHandler f = new frmExceptionHandler(e);
				f.ShowDialog();
			}
		}

		
	}//end of class
}
