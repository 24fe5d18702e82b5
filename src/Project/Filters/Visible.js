return function (element) { return element.offsetParent !== null; };
