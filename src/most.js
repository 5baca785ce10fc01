// Most między stroną a programem: lpc.wywolaj(m, ...a) -> Promise, lpc.na(kanal, f).
(function () {
  var RODZAJ = '__RODZAJ__', ROZMIAR = __ROZMIAR__, PRZESUWANIE = __PRZESUWANIE__;
  var wv = window.chrome && window.chrome.webview, nr = 0, czeka = {}, sluchacze = {};
  function wyslij(o) { if (wv) wv.postMessage(o); }

  if (wv) wv.addEventListener('message', function (e) {
    var d = e.data;
    if (typeof d === 'string') try { d = JSON.parse(d); } catch (x) { return; }
    if (!d) return;
    if (d.id != null && czeka[d.id]) {
      var p = czeka[d.id]; delete czeka[d.id];
      if (d.blad != null) p[1](new Error(d.blad)); else p[0](d.w);
    } else if (d.e) (sluchacze[d.e] || []).forEach(function (f) { f(d.d); });
  });

  var lpc = window.lpc = {
    rodzaj: RODZAJ,
    wywolaj: function (m) {
      var a = [].slice.call(arguments, 1), id = ++nr;
      return new Promise(function (ok, zle) { czeka[id] = [ok, zle]; wyslij({ m: m, a: a, id: id }); });
    },
    na: function (kanal, f) { (sluchacze[kanal] = sluchacze[kanal] || []).push(f); }
  };

  // Stan okna jako klasy <html>: "max", "pelny".
  lpc.na('okno-stan', function (d) {
    var k = document.documentElement.classList;
    k.toggle('max', !!d.max); k.toggle('pelny', !!d.pelny);
  });

  function gotowe() {
    var css = '.lpc-kr{position:fixed;top:0;z-index:9999;height:5px;app-region:no-drag;-webkit-app-region:no-drag}' +
      'html.max .lpc-kr,html.pelny .lpc-kr{display:none}';
    if (!PRZESUWANIE) css += '[data-pasek]{app-region:drag;-webkit-app-region:drag}' +
      '[data-pasek] button,[data-pasek] input,[data-pasek] a{app-region:no-drag;-webkit-app-region:no-drag}';
    var s = document.createElement('style'); s.textContent = css; document.head.appendChild(s);

    if (PRZESUWANIE) document.addEventListener('mousedown', function (e) {
      if (e.button === 0 && e.target.closest('[data-pasek]') && !e.target.closest('button,input,a')) {
        e.preventDefault(); wyslij({ m: 'okno-przesun', a: [] });
      }
    });

    if (ROZMIAR) [['n', 'left:8px;right:8px'], ['nw', 'left:0;width:8px'], ['ne', 'right:0;width:8px']].forEach(function (k) {
      var d = document.createElement('div');
      d.className = 'lpc-kr'; d.style.cssText = k[1] + ';cursor:' + k[0] + '-resize';
      d.addEventListener('mousedown', function (e) {
        if (e.button === 0) { e.preventDefault(); wyslij({ m: 'okno-krawedz', a: [k[0]] }); }
      });
      document.body.appendChild(d);
    });
  }
  if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', gotowe); else gotowe();
})();
